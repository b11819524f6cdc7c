/*
 * Registers the logging pieces and turns log data into JSON. The LogJson* methods serialize any
 * object with the Melnoren serializer settings and log the text at one fixed level each.
 * LogRequest, LogResponse and LogException wrap headers, status or exception data in a
 * TracingComponent and log it through those methods. CreateAspNetCoreTracing gathers per-request
 * details and the masked query string from an HttpRequest into one JObject.
 */
using Melnoren.Ciphers;
using Melnoren.Logs.Loggers;
using Melnoren.Logs.Models;
using Melnoren.Logs.Providers;
using Melnoren.Logs.Providers.Abstractions;
using Melnoren.Serializations.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// ReSharper disable StructuredMessageTemplateProblem

namespace Melnoren.Logs;

internal static class LogExtensions
{
    /// <summary>
    /// AddConfiguration binds provider options to configuration. TryAddEnumerable skips the
    /// registration when this provider type is already present, so calling this twice still adds
    /// one provider.
    /// </summary>
    public static ILoggingBuilder AddColorConsoleLogger(this ILoggingBuilder builder)
    {
        builder.AddConfiguration();
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, ColorConsoleLoggerProvider>());
        return builder;
    }

    public static void AddMelnorenLogs(this IServiceCollection services, WebHostBuilderContext context)
    {
        services.AddSingleton<ILogFormatProvider, LogFormatProvider>();
    }
    
    /// <summary>
    /// The JSON text goes in as the message with no arguments, so its braces are not read as
    /// placeholders and it is logged as written.
    /// </summary>
    public static void LogJsonCritical(this ILogger logger, object value)
    {
        logger.LogCritical(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }
    
    public static void LogJsonDebug(this ILogger logger, object value)
    {
        logger.LogDebug(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }
    
    public static void LogJsonError(this ILogger logger, object value)
    {
        logger.LogError(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }
    
    public static void LogJsonInformation(this ILogger logger, object value)
    {
        logger.LogInformation(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }
    
    public static void LogJsonTrace(this ILogger logger, object value)
    {
        logger.LogTrace(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }
    
    public static void LogJsonWarning(this ILogger logger, object value)
    {
        logger.LogWarning(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }

    public static JObject CreateAspNetCoreTracing(this HttpRequest request, IDictionary<string, object>? args = null)
    {
        var tracing = new AspNetCoreTracing
        {
            Message = CreateAspNetCoreMessage(request),
            Request = CreateAspNetCoreRequest(request, args)
        };
        return JObject.FromObject(tracing);
    }

    private static AspNetCoreMessage CreateAspNetCoreMessage(HttpRequest request)
    {
        // RequestTime becomes an empty string when nothing stored it in HttpContext.Items earlier
        // in the request. The Uri holds only scheme, host and path, which leaves the query string
        // to CreateAspNetCoreRequest.
        return new AspNetCoreMessage
        {
            Correlation = request.HttpContext.TraceIdentifier,
            Ip = request.GetIp(),
            Method = request.Method,
            Uri = $"{request.Scheme}://{request.Host}{request.Path}",
            Protocol = request.Protocol,
            RequestTime = request.HttpContext.Items["RequestTime"]?.ToString() ?? string.Empty
        };
    }
    
    public static AspNetCoreRequest CreateAspNetCoreRequest(HttpRequest request,
        IDictionary<string, object>? args = null)
    {
        // The query string, including its leading '?', goes through EncryptRijndael keyed by the
        // masking_key setting, or by a built-in key when that setting is missing. With args null,
        // SerializeObject yields "null", so Payload is a JSON null token.
        return new AspNetCoreRequest
        {
            Param = request.QueryString.ToString().EncryptRijndael(AppSettings.Get("masking_key") ?? "REPLACE_WITH_32_CHARACTER_KEY___"),
            Payload = JToken.Parse(JsonConvert.SerializeObject(args, JsonExtensions.GetMelnorenSerializerSettings()))
        };
    }

    /// <summary>
    /// The first header present wins, even when it is empty. A header holding several values is
    /// returned as the whole joined text, not cut to its first address. With none of the headers
    /// present, the connection's remote address is used, or an empty string when that is null.
    /// </summary>
    public static string GetIp(this HttpRequest request)
    {
        if (request.Headers.TryGetValue("x-original-forwarded-for", out var forwarded))
        {
            return forwarded.ToString();
        }

        if (request.Headers.TryGetValue("x-real-ip", out var real))
        {
            return real.ToString();
        }

        if (request.Headers.TryGetValue("x-forwarded-for", out var forwardedFor))
        {
            return forwardedFor.ToString();
        }

        return request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
    }
    
    /// <summary>
    /// The log call runs on a thread-pool task and is awaited, so the caller goes on only after the
    /// logger call returns.
    /// </summary>
    public static async Task LogRequest(this ILogger logger, IHeaderDictionary headers)
    {
        await Task.Factory.StartNew(() =>
        {
            // Header names are lowercased and multiple values are joined with '|'. For example,
            // Accept with values a and b becomes "accept": "a|b".
            var context = new Dictionary<string, object>
            {
                { "headers", headers.ToDictionary(x => x.Key.ToLower(), x => string.Join("|", x.Value.ToList())) },
                { "message", new { category = "request" } },
                { "request", new { } }
            };
            
            // When the serialized names come out as category and tracing,
            // LogFormatProvider.TryParseMessage lifts this dictionary to the top level of the
            // written line.
            logger.LogJsonInformation(new TracingComponent(context));
        });
    }

    public static async Task LogResponse(this ILogger logger, IHeaderDictionary headers,
        int? status, object? value = null, long duration = 0)
    {
        await Task.Factory.StartNew(() =>
        {
            var context = new Dictionary<string, object>
            {
                { "headers", headers.ToDictionary(x => x.Key.ToLower(), x => string.Join("|", x.Value.ToList())) },
                { "message", new { category = "response", duration } },
                { "response", new { value, status } }
            };
            
            logger.LogJsonInformation(new TracingComponent(context));
        });
    }

    /// <summary>
    /// The exception travels only inside the payload, not as the logger's exception argument.
    /// LogFormatProvider therefore gets a null exception and takes its tracing path.
    /// </summary>
    public static async Task LogException(this ILogger logger, Exception exception)
    {
        await Task.Factory.StartNew(() =>
        {
            var context = new Dictionary<string, object>()
            {
                { "message", new { category = "exception" } },
                { "content", new AspNetCoreException(exception) },
            };
            
            logger.LogJsonCritical(new TracingComponent(context));
        });
    }
}
