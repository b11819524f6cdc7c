/*
 * Formats each log entry as one JSON line on standard output. WriteAsync starts from the base
 * object made by CreateMelnorenTracing, merges in request data read through the HTTP context
 * accessor, then merges the parsed message. For a key found in several parts, the later part's
 * value replaces the earlier one, and nested objects are merged key by key.
 */
using Melnoren.Logs.Providers.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Melnoren.Serializations.Json;
using static System.Console;

namespace Melnoren.Logs.Providers;

internal class LogFormatProvider : ILogFormatProvider
{
    private readonly IHttpContextAccessor _accessor;
    public LogFormatProvider(IHttpContextAccessor accessor)
    {
        _accessor = accessor;
    }

    public async Task WriteAsync<TState>(string name, LogLevel level,
        TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        var container = await LogProviderExtensions.CreateMelnorenTracing(level, name, _accessor);
        container.Merge(await _accessor.GetAspNetCoreTracing());
        container.Merge(TryParseMessage(exception, formatter(state, exception)));
        WriteLine(JsonConvert.SerializeObject(container, JsonExtensions.GetMelnorenSerializerSettings()));
    }
    
    /// <summary>
    /// An exception takes precedence and the formatted text is dropped. Otherwise the text is
    /// parsed as JSON: a "tracing" object yields its inner tracing object, or an empty one when
    /// that is not an object, and other JSON is wrapped as message, so "42" gives {"message":42}.
    /// Text that fails to parse, such as "started", reaches the catch and is wrapped as a string.
    /// </summary>
    private static JObject TryParseMessage(Exception? exception, string value)
    {
        try
        {
            if (exception is not null)
            {
                return JObject.FromObject(new { message = new { category = "exception", error = exception.Message, trace = exception.StackTrace } });
            }
        
            var containerLog = JToken.Parse(value);
            if (containerLog.Type == JTokenType.Object)
            {
                if (containerLog["category"]?.Value<string>() == "tracing")
                {
                    return containerLog["tracing"] as JObject ?? new JObject();
                }
            }

            return JObject.FromObject(new { message = containerLog });
        }
        catch
        {
            return JObject.FromObject(new { message = value });
        }
    }
}
