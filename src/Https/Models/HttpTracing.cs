/*
 * Data shapes for one logged HTTP exchange, built asynchronously from a request and its response.
 * HttpTracingMessage.CreateAsync captures the status and success flag, then builds the request
 * part before the response part. Each part collects lowercased headers from the message and its
 * content headers, and reads the body through ContentUtils. TracingComponent wraps the finished
 * payload, with a category, for the logger that LogHttp calls. The request, response and message
 * types have private constructors, so CreateAsync is the only way to build them.
 */
using System.Net;
using System.Net.Http.Headers;
using Melnoren.Https.Headers;
using Melnoren.Https.Requests;

namespace Melnoren.Https.Models;

internal class TracingComponent
{
   /// <summary>
   /// Defaults to "tracing". Tracing holds the payload, which in LogHttp is the dictionary of
   /// message and content.
   /// </summary>
   public string Category { get; init; } = "tracing";

   public TracingComponent(object? tracing)
   {
      Tracing = tracing;
   }

   public object? Tracing { get; set; }
}

internal class HttpTracingContent
{
   public Dictionary<string, string>? Headers { get; set; }
   public object? Content { get; set; }
}

internal class HttpTracingResponseContent
{
   private HttpTracingResponseContent(Dictionary<string, string> headers, HttpTracingContent? content)
   {
      Headers = headers;
      Content = content;
   }

   public HttpTracingContent? Content { get; }
   public Dictionary<string, string> Headers { get; }

   /// <summary>
   /// When the request is not a MelnorenHttpRequestMessage, the response body is traced as a
   /// string.
   /// </summary>
   public static async Task<HttpTracingResponseContent> CreateAsync(HttpResponseMessage response, HttpRequestMessage request)
   {
      // The body is read as the type the caller expected, for example a model type for a
      // MelnorenHttpRequestMessage<T>.
      Type responseType = request is MelnorenHttpRequestMessage melnoren ? melnoren.ResponseType : typeof(string);

      // A response without content has no content headers, so an empty MelnorenHttpHeaders stands
      // in and GetHeaders always receives a non-null collection.
      Dictionary<string, string> headers = HttpExtensions.GetHeaders(response.Headers, (HttpHeaders?)response.Content?.Headers ?? new MelnorenHttpHeaders());
      HttpTracingContent content = await ContentUtils.GetResponseTracingContentAsync(response.Content, responseType);

      return new HttpTracingResponseContent(headers, content);
   }
}

internal class HttpTracingRequestContent
{
   private HttpTracingRequestContent(string url, string method, Dictionary<string, string> headers, HttpTracingContent? content)
   {
      Url = url;
      Method = method;
      Headers = headers;
      Content = content;
   }

   public HttpTracingContent? Content { get; }
   public string Url { get; }
   public string Method { get; }
   public Dictionary<string, string> Headers { get; }

   public static async Task<HttpTracingRequestContent> CreateAsync(HttpRequestMessage request)
   {
      // A request without a RequestUri is traced with an empty url.
      string url = request.RequestUri?.ToString() ?? string.Empty;
      string method = request.Method.ToString();
      // The same substitution as for responses applies here, so a bodiless request such as a GET
      // still traces its headers.
      Dictionary<string, string> headers = HttpExtensions.GetHeaders(request.Headers, (HttpHeaders?)request.Content?.Headers ?? new MelnorenHttpHeaders());
      HttpTracingContent? content = await ContentUtils.GetRequestTracingContentAsync(request.Content);

      return new HttpTracingRequestContent(url, method, headers, content);
   }
}

internal class HttpTracingMessage
{
   private HttpTracingMessage(long duration, HttpStatusCode status, bool state, HttpTracingRequestContent request, HttpTracingResponseContent response)
   {
      Duration = duration;
      StatusCode = status;
      IsSuccess = state;
      Request = request;
      Response = response;
   }

   public long Duration { get; set; }
   public HttpStatusCode StatusCode { get; set; }
   public HttpTracingRequestContent? Request { get; set; }
   public HttpTracingResponseContent? Response { get; set; }
   public bool IsSuccess { get; set; }


   public static async Task<HttpTracingMessage> CreateAsync(HttpRequestMessage request, HttpResponseMessage response, long duration = 0)
   {
      HttpStatusCode statusCode = response.StatusCode;
      var isSuccess = response.IsSuccessStatusCode;
      // The request is traced before the response, and both reads complete before the message is
      // built.
      HttpTracingRequestContent tracingRequest = await HttpTracingRequestContent.CreateAsync(request);
      HttpTracingResponseContent tracingResponse = await HttpTracingResponseContent.CreateAsync(response, request);

      return new HttpTracingMessage(duration, statusCode, isSuccess, tracingRequest, tracingResponse);
   }
}
