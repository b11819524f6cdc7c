/*
 * Registers named HttpClients from the http configuration section, health checks for their
 * endpoints, and MelnorenHttpClient subclasses. It also supplies the helpers used by the HTTP
 * tracing code. AddMelnorenHttps drives setup: it builds one HttpOptions per child key and adds a
 * default logging client. Then, for each configured entry, it adds a plain client, a logging
 * client and a URL health check. LogHttp assembles the trace entry that MelnorenHttpHandler writes
 * after each call. The span and trace helpers read x-b3 headers from the current request and fall
 * back to a short hash of its TraceIdentifier.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Melnoren.Https.Handlers;
using Melnoren.Https.Models;
using Melnoren.Https.Options;
using Melnoren.Https.Requests;
using Melnoren.Logs;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Primitives;

namespace Melnoren.Https;

internal static class HttpExtensions
{
   private const string HEX_CHARS = "0123456789abcdef";
   private const int HEX_LENGTH = 16;

   public static void AddMelnorenHttps(this IServiceCollection services, WebHostBuilderContext context)
   {
      // Each child key under http names one client. For example, http:orders:url and
      // http:orders:health configure the client named orders.
      IConfigurationSection options = context.Configuration.GetSection("http");
      // Without this section nothing here is registered, not even the default client or the
      // entry-assembly clients.
      if (!options.Exists()) return;

      Dictionary<string, HttpOptions> maps = options.GetChildren().ToDictionary(x => x.Key, x => new HttpOptions(x))
         .ConfigureDefault(services);

      services.AddSingleton(_ => maps);
      services.AddTransient<MelnorenHttpHandler>();

      foreach ((string name, HttpOptions http) in maps)
      {
         // Entries without a url get no clients and no health check, but they stay in the
         // singleton map.
         if (!http.IsConfigured) continue;

         // Each name gets two clients: a plain one, and a "-log" one whose calls are timed and
         // logged by MelnorenHttpHandler.
         services.AddHttpClient(name, options => options.BaseAddress = new Uri(http.Url));
         services.AddHttpClient(name + "-log", options => options.BaseAddress = new Uri(http.Url))
            .ConfigurePrimaryHttpMessageHandler<MelnorenHttpHandler>();

         services.AddHealthChecks().AddUrlGroup(http.Url.AppendUri(http.Health), name: "ms-" + name);
      }

      AddMelnorenHttpClients(services);
   }

   private static Dictionary<string, HttpOptions> ConfigureDefault(this Dictionary<string, HttpOptions> maps, IServiceCollection services)
   {
      // Registers a logging client named default, which has no base address. This runs only when
      // the http section exists.
      services.AddHttpClient("default").ConfigurePrimaryHttpMessageHandler<MelnorenHttpHandler>();
      return maps;
   }

   /// <summary>
   /// Scans only the entry assembly. Concrete MelnorenHttpClient subclasses in other assemblies are
   /// not registered.
   /// </summary>
   private static void AddMelnorenHttpClients(this IServiceCollection services)
   {
      Assembly? assembly = Assembly.GetEntryAssembly();
      if (assembly is null) return;

      foreach (TypeInfo type in assembly.DefinedTypes.Where(x => x.IsBasedOn(typeof(MelnorenHttpClient)) && !x.IsAbstract).ToList())
      {
         // ActivatorUtilities builds each instance through its constructor and resolves the
         // parameters from the provider.
         services.AddTransient(type, provider => ActivatorUtilities.CreateInstance(provider, type));
      }
   }

   internal static Dictionary<string, string> GetHeaders(params HttpHeaders[] headers)
   {
      // Flattens all the given collections into one map with lowercased names and with multiple
      // values joined by "|". For example, Accept with values a and b becomes accept → "a|b". A
      // name that appears twice after lowercasing makes ToDictionary throw.
      return headers.SelectMany(x => x).ToDictionary(x => x.Key.ToLower(), x => string.Join("|", x.Value));
   }

   internal static Uri AppendUri(this string? url, string? path) => new((url?.TrimEnd('/') + "/" + path?.TrimStart('/')).Trim(['/', ' ']));
   internal static Uri AppendUri(this Uri? uri, string? path) => (uri?.ToString()).AppendUri(path);

   /// <summary>
   /// Builds and writes the log entry inside a separately started task, and waits until it is
   /// written. Success codes log as information, others as warning.
   /// </summary>
   internal static async Task LogHttp(this ILogger logger, HttpRequestMessage request, HttpResponseMessage response, long duration = 0)
   {
      // StartNew with an async lambda returns Task<Task>. The outer await gets the inner task and
      // the second await waits for it to finish, so exceptions from building or writing the entry
      // reach the caller.
      await await Task.Factory.StartNew(async () =>
      {
         Dictionary<string, object?> tracing = new()
         {
            ["message"] = new
            {
               category = "http",
               duration,
            },
            ["content"] = await HttpTracingMessage.CreateAsync(request, response, duration)
         };

         if (response.IsSuccessStatusCode)
            logger.LogJsonInformation(new TracingComponent(tracing));
         else
            logger.LogJsonWarning(new TracingComponent(tracing));
      });
   }

   internal static string GetSpanExportable(this IHttpContextAccessor accessor)
   {
      if (accessor.HttpContext?.Request is null) return string.Empty;
      // A missing header yields a default StringValues whose FirstOrDefault is null, so the result
      // is "false". A missing request gives an empty string.
      return accessor.HttpContext.Request.Headers.FirstOrDefault(x => x.Key.Equals("x-span-export", StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault() ?? "false";
   }

   internal static string GetSpanCode(this IHttpContextAccessor accessor)
   {
      if (accessor.HttpContext?.Request is null) return string.Empty;
      // Falls back to the hash of TraceIdentifier, so without x-b3 headers the span code and the
      // trace code of one request are the same value.
      return accessor.HttpContext.Request.Headers.FirstOrDefault(x => x.Key.Equals("x-b3-spanid", StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault() ?? GetCode(accessor);
   }

   internal static string GetTraceCode(this IHttpContextAccessor accessor)
   {
      if (accessor.HttpContext?.Request is null) return string.Empty;
      return accessor.HttpContext.Request.Headers.FirstOrDefault(x => x.Key.Equals("x-b3-traceid", StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault() ?? GetCode(accessor);
   }

   private static string GetCorrelation(this IHttpContextAccessor accessor) => accessor?.HttpContext?.TraceIdentifier ?? string.Empty;
   /// <summary>
   /// A null accessor gives an empty string. Otherwise the TraceIdentifier is hashed, and an empty
   /// one still yields a 16-character code.
   /// </summary>
   private static string GetCode(this IHttpContextAccessor accessor) => accessor is null ? string.Empty : HashString(GetCorrelation(accessor) ?? "").ToLower();
   /// <summary>
   /// Takes the first 16 SHA-256 bytes and maps each one to HEX_CHARS by its value mod 16, which is
   /// its low four bits. This gives 16 lowercase hex characters; for example, byte 0xAB (171) gives
   /// 171 % 16 = 11, which is "b".
   /// </summary>
   private static string HashString(string text) => string.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(text)).Take(HEX_LENGTH).Select(x => HEX_CHARS[x % HEX_CHARS.Length])!);

   internal static bool IsTextContent(this string value)
   {
      string[] contentTypes =
      [
         "text/plain",
         "application/xml",
         "application/xhtml+xml",
         "text/csv",
      ];

      // Matches exactly and case-sensitively. A value carrying parameters such as ";
      // charset=utf-8" matches nothing, so callers must pass the bare media type.
      return contentTypes.Contains(value);
   }

   internal static bool IsJsonContent(this string value)
   {
      string[] contentTypes =
      [
         "text/json",
         "application/json",
         "application/json-patch+json",
         "application/*+json"
      ];

      return contentTypes.Contains(value);
   }
}
