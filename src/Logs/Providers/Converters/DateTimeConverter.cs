/*
 * Newtonsoft date converter that writes dates in the shared log format instead of its default ISO
 * format.
 */
using Melnoren.Logs.Constants;
using Newtonsoft.Json.Converters;

namespace Melnoren.Logs.Providers.Converters
{
    internal class DateTimeConverter : IsoDateTimeConverter
    {
        public DateTimeConverter()
        {
            base.DateTimeFormat = LogConstants.DATETIME_LOG_DEFAULT_FORMAT;
        }
    }
}
