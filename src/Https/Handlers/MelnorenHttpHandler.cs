/*
 * A delegating handler that times each outgoing request and logs the request, the response and the
 * duration once the response arrives.
 */
using System.Diagnostics;
using Melnoren.Https.Models;

namespace Melnoren.Https.Handlers;

internal class MelnorenHttpHandler(IServiceProvider provider, HttpMessageHandler handler) : DelegatingHandler(handler)
{
   private readonly ILogger<MelnorenHttpHandler> _logger = provider.GetRequiredService<ILogger<MelnorenHttpHandler>>();

   /// <summary>
   /// Without an explicit inner handler, it wraps a new HttpClientHandler.
   /// </summary>
   public MelnorenHttpHandler(IServiceProvider provider) : this(provider, new HttpClientHandler())
   {
   }

   protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
   {
      var sw = new Stopwatch();
      sw.Start();

      // An exception from sending propagates before any logging, so a call that yields no response
      // is not logged.
      HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

      sw.Stop();
      // Logging errors are swallowed, so the caller still gets its response. Logging is awaited,
      // so its time adds to the call but not to the measured duration.
      try
      {
         await _logger.LogHttp(request, response, sw.ElapsedMilliseconds);
      }
      catch { }

      return response;
   }
}
