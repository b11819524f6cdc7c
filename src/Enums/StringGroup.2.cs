using System;

namespace Melnoren.Enums
{
	/**
		Đại diện cho nhóm kí tự, dùng trong Cipher Extension
	 */
	[Flags]
	public enum StringGroup
	{
		/// <summary>
		/// Each base group takes one bit so they combine. NonSymbols = 1|2|4 = 7, and All = 15.
		/// </summary>
		Lowers = 1,
		Uppers = 1 << 1,
		Numbers = 1 << 2,
		Symbols = 1 << 3,
		Characters = Lowers | Uppers,
		NonSymbols = Lowers | Uppers | Numbers,
        All = Lowers | Uppers | Numbers | Symbols
    }
}
