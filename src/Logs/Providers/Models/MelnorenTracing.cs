/*
 * Common fields of one structured log entry, filled when constructed and serialized under the JSON
 * names given by its attributes. The application name comes from the "service_name" setting,
 * falling back to the machine name when that setting returns null.
 */
using Melnoren.Logs.Constants;
using Melnoren.Logs.Providers.Converters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Melnoren.Logs.Providers.Models
{
    internal sealed class MelnorenTracing
    {
        public MelnorenTracing(string name,
        string trace, string span, Microsoft.Extensions.Logging.LogLevel level = Microsoft.Extensions.Logging.LogLevel.Information)
        {
            LoggerName = name;
            TraceCode = trace;
            SpanCode = span;
            LogLevel = level.ToReadableString();
            // Local time; the converter on Timestamp writes it together with its offset.
            Timestamp = DateTime.Now;
            Version = LogConstants.LOG_VERSION;
            // Null when the current thread has no name.
            ThreadName = Thread.CurrentThread.Name;
            Application = AppSettings.Get("service_name") ?? Environment.MachineName;
            Message = new { type = "log" };
        }

        [JsonConverter(typeof(DateTimeConverter))]
        [JsonProperty("@timestamp")]
        public DateTime Timestamp { get; init; }

        [JsonProperty("@version")]
        public string Version { get; init; }

        [JsonProperty("thread_name")]
        public string ThreadName { get; init; }

        [JsonProperty("level")]
        public string LogLevel { get; init; }

        [JsonProperty("application_name")]
        public string Application { get; init; }

        [JsonProperty("traceId")]
        public string TraceCode { get; init; }

        [JsonProperty("spanId")]
        public string SpanCode { get; init; }

        [JsonProperty("logger_name")]
        public string LoggerName { get; set; }
        /// <summary>
        /// Has no JsonProperty name, so it serializes as "Message", holding the type "log".
        /// </summary>
        public dynamic Message { get; set; }
    }
}
