/*
 * Shared constants: cipher settings kept internal to the assembly, plus public default date and
 * time formats and character sets.
 */
namespace Melnoren
{
    /**
        Chứa các hằng số dùng trong thư viện
     */
    public static class MelnorenConstants
    {
        #region Constants for encoding and hashing
        internal const int RIJNDAEL_BLOCK_SIZE = 128;
        internal const int RIJNDAEL_KEY_SIZE = 256;
        internal const string RIJNDAEL_SALT = "<RIJNDAEL_SALT>";
        internal const string RIJNDAEL_KEY = "<RIJNDAEL_KEY>";
        #endregion

        #region 1. Constants for formatting date and time
        /// <summary>
        /// Custom .NET format strings; HH is the 24-hour clock, so 14:05:09 stays 14:05:09 rather
        /// than 02:05:09.
        /// </summary>
        public const string DATEONLY_DEFAULT_FORMAT = "yyyy-MM-dd";
        public const string TIMEONLY_DEFAULT_FORMAT = "HH:mm:ss";
        public const string DATETIME_DEFAULT_FORMAT = "yyyy-MM-dd HH:mm:ss";
        #endregion

        #region 2. Constants for representing character sets
        public const string CHARS_LOWERS = "abcdefghijklmnopqrstuvwxyz";
        public const string CHARS_UPPERS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        public const string CHARS_NUMBERS = "0123456789";
        /// <summary>
        /// Backslash and double quote are escaped in the literal, so the set holds 32 symbols.
        /// </summary>
        public const string CHARS_SYMBOLS = "`~!@#$%^&*()-_=+[]{}\\|;:'\"<,>.?/";
        #endregion
    }
}
