/*
 * Helpers that fill the tracing fields of each log entry from the current HTTP context: the level
 * label, the tracing object stored by the request filter, and trace and span codes. Trace and span
 * codes come from the B3 headers when present; otherwise both fall back to the same code hashed
 * from the request's TraceIdentifier, so a request's entries share them. Without an HTTP context
 * these helpers return empty strings or an empty JSON object.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Melnoren.Logs.Providers.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Melnoren.Logs.Providers
{
    internal static class LogProviderExtensions
    {
        private const string HEX_CHARS = "0123456789abcdef";
        private const int HEX_LENGTH = 16;

        public static string ToReadableString(this LogLevel level) => level switch
        {
            LogLevel.Trace => "TRACE",
            LogLevel.Debug => "DEBUG",
            LogLevel.Information => "INFO",
            LogLevel.Warning => "WARNING",
            LogLevel.Error => "ERROR",
            LogLevel.Critical => "CRITICAL",
            _ => "NONE"
        };

        public static async ValueTask<JObject> GetAspNetCoreTracing(this IHttpContextAccessor accessor)
        {
            // Completes synchronously; the await only lets the method be declared async.
            await ValueTask.CompletedTask;
            if (accessor.HttpContext == null)
            {
                return JObject.FromObject(new object());
            }
            // Anything stored under that key that is not a JObject also yields an empty object.
            return accessor.HttpContext.Items["AspNetCoreTracing"] as JObject ?? JObject.FromObject(new object());
        }

        public static async ValueTask<JObject> CreateMelnorenTracing(this LogLevel level, string name, IHttpContextAccessor accessor)
        {
            await ValueTask.CompletedTask;
            // Serialization uses MelnorenTracing's JSON property names, so the object's keys are
            // "traceId", "spanId", "@timestamp" and so on.
            return JObject.FromObject(new MelnorenTracing(
                name, accessor.GetTraceCode(), accessor.GetSpanCode(), level));
        }

        public static string GetSpanExportable(this IHttpContextAccessor accessor)
        {
            if (accessor.HttpContext?.Request == null) return string.Empty;
            var request = accessor.HttpContext.Request;
            // Header keys are matched case-insensitively, and only the first value is used; without
            // the header the result is "false".
            var span = request.Headers.FirstOrDefault(x => x.Key.Equals("x-span-export", StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault();
            return span ?? "false";
        }

        public static string GetSpanCode(this IHttpContextAccessor accessor)
        {
            if (accessor.HttpContext?.Request == null) return string.Empty;
            var request = accessor.HttpContext.Request;
            var span = request.Headers.FirstOrDefault(x => x.Key.Equals("x-b3-spanid", StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault();
            return span ?? accessor.GetCode();
        }

        public static string GetTraceCode(this IHttpContextAccessor accessor)
        {
            if (accessor.HttpContext?.Request == null) return string.Empty;
            var request = accessor.HttpContext.Request;
            var trace = request.Headers.FirstOrDefault(x => x.Key.Equals("x-b3-traceid", StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault();
            return trace ?? accessor.GetCode();
        }

        public static string GetCorrelation(this IHttpContextAccessor accessor)
        {
            return accessor.HttpContext?.TraceIdentifier ?? string.Empty;
        }

        private static string GetCode(this IHttpContextAccessor accessor)
        {
            if (accessor == null) return string.Empty;
            return HashString(accessor.GetCorrelation() ?? "").ToLower();
        }

        private static string HashString(string text)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            // Each of the first 16 hash bytes becomes one hex character from its value mod 16,
            // that is its low four bits: a byte of 171 (0xAB) gives 'b'. The result is therefore
            // always 16 characters long.
            return string.Concat(hash.Take(HEX_LENGTH).Select(x => HEX_CHARS[x % HEX_CHARS.Length]));
        }
    }
}
