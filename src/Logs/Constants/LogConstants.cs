/*
 * Shared log timestamp format, with milliseconds and offset, and the log schema version.
 */
namespace Melnoren.Logs.Constants
{
    internal class LogConstants
    {
        public const string DATETIME_LOG_DEFAULT_FORMAT = "yyyy-MM-ddTHH:mm:ss.fffK";
        public const string LOG_VERSION = "1";
    }
}
