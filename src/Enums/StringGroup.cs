/*
 * Flags that select character classes. GetString concatenates the matching constant character sets
 * in a fixed order: lowers, uppers, numbers, then symbols.
 */
using System.Text;
namespace Melnoren.Enums;

[Flags]
public enum StringGroup : byte
{
   Lowers = 1,
   Uppers = 2,
   Numbers = 4,
   Symbols = 8,
   Characters = Lowers | Uppers,
   NonSymbols = Lowers | Uppers | Numbers,
   All = Lowers | Uppers | Numbers | Symbols
}

public static class StringGroupExtensions
{
   public static string GetString(this StringGroup group)
   {
      StringBuilder sb = new StringBuilder();

      // Each bit is tested on its own, so a combined value such as Characters (3) appends both
      // lowers and uppers. A value of zero gives an empty string.
      if ((group & StringGroup.Lowers) == StringGroup.Lowers)
      {
         sb.Append(MelnorenConstants.CHARS_LOWERS);
      }

      if ((group & StringGroup.Uppers) == StringGroup.Uppers)
      {
         sb.Append(MelnorenConstants.CHARS_UPPERS);
      }

      if ((group & StringGroup.Numbers) == StringGroup.Numbers)
      {
         sb.Append(MelnorenConstants.CHARS_NUMBERS);
      }

      if ((group & StringGroup.Symbols) == StringGroup.Symbols)
      {
         sb.Append(MelnorenConstants.CHARS_SYMBOLS);
      }

      return sb.ToString();
   }
}
