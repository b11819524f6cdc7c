/*
 * Base class for named HTTP clients that are configured through dependency injection. The
 * constructor looks up this client's HttpOptions by name, keeps its configuration section and
 * builds a retry policy. Every verb helper (Get, Post, Put, Delete, Patch and their byte, stream,
 * string and JSON variants) goes through SendAsync. SendAsync takes a factory client with trace
 * headers, joins base address, class path and call URL, copies per-call headers, sends the request
 * and turns error statuses into CaughtableException. With PolyEnabled, that whole sequence is
 * retried, including client creation and the status check.
 */
using System.Net;
using System.Net.Http.Headers;
using Melnoren.Https.Contents.Abstractions;
using Melnoren.Https.Headers;
using Melnoren.Https.Options;
using Melnoren.Https.Requests;
using Melnoren.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;

namespace Melnoren.Https;

public abstract class MelnorenHttpClient
{
    /// <summary>
    /// Serves both as the key for the options lookup and as the IHttpClientFactory client name.
    /// </summary>
    private readonly string _name;

    /// <summary>
    /// Prefix placed between the client's base address and each call's URL; the two-argument
    /// constructor leaves it empty.
    /// </summary>
    private readonly string _path;

    private readonly IServiceProvider _provider;

    private readonly AsyncRetryPolicy _policy;

    /// <summary>
    /// Section obtained from the matched HttpOptions; both GetConfig overloads read from it.
    /// </summary>
    private readonly IConfigurationSection _section;

    /// <summary>
    /// Throws CaughtableException before any field is set if no options are registered under name.
    /// </summary>
    protected MelnorenHttpClient(string name, string path, IServiceProvider provider)
    {
        var option = CheckOptions(provider, name);

        _section = option.GetSection();

        _name = name;

        _path = path;

        _provider = provider;

        // GetPolicy reads the virtual Retries here, so an override runs before the derived
        // constructor body and must not depend on fields that constructor sets.
        _policy = GetPolicy();
    }

    protected MelnorenHttpClient(string name, IServiceProvider provider) : this(name, string.Empty, provider)
    {
    }

    /// <summary>
    /// Returns string.Empty when the key is missing, so callers never see null.
    /// </summary>
    protected string GetConfig(string key)
    {
        return _section.GetValue(key, string.Empty) ?? string.Empty;
    }

    /// <summary>
    /// Returns defaultValue when the key is missing or empty.
    /// </summary>
    protected T GetConfig<T>(string key, T defaultValue)
    {
        return _section.GetValue(key, defaultValue);
    }

    /// <summary>
    /// IHttpClientFactory returns a new HttpClient on each call, so headers added by PrepareHeaders
    /// do not pile up across requests; SendAsync calls this once per attempt.
    /// </summary>
    protected virtual async Task<HttpClient> GetClient()
    {
        var factory = _provider.GetRequiredService<IHttpClientFactory>();

        // With logging on, the registration named with a "-log" suffix is used, e.g. name "orders"
        // becomes "orders-log"; both registrations must exist for the chosen setting.
        var client = factory.CreateClient(LoggingEnabled ? _name + "-log" : _name);

        await PrepareHeaders(client.DefaultRequestHeaders);

        return client;
    }

    /// <summary>
    /// Retries on CaughtableException as well, so mapped 4xx and 5xx responses are resent too, not
    /// just transport failures. Negative Retries is clamped to 0; with the default 3, a request is
    /// attempted at most four times, with no delay between attempts.
    /// </summary>
    private AsyncRetryPolicy GetPolicy()
    {
        return Policy.Handle<CaughtableException>().Or<HttpRequestException>()
            .RetryAsync(Math.Max(Retries, 0));
    }

    /// <summary>
    /// Adds the three tracing values from the current HTTP context to the client's default headers;
    /// returns without adding any when TraceForwarding is false.
    /// </summary>
    protected virtual Task PrepareHeaders(HttpHeaders headers)
    {
        var accessor = _provider.GetRequiredService<IHttpContextAccessor>();

        if (!TraceForwarding)
        {
            return Task.CompletedTask;
        }

        headers.Add("x-span-export", accessor.GetSpanExportable());

        headers.Add("x-b3-spanid", accessor.GetSpanCode());

        headers.Add("x-b3-traceid", accessor.GetTraceCode());

        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies only the first authorization value of the incoming request into headers. It does
    /// nothing outside a request, where HttpContext is null, or when the header is absent. It takes
    /// the same argument as PrepareHeaders, so an override can call it there.
    /// </summary>
    protected Task ForwardAuthorization(HttpHeaders headers)
    {
        var accessor = _provider.GetRequiredService<IHttpContextAccessor>();

        if (accessor.HttpContext == null)
        {
            return Task.CompletedTask;
        }

        if (accessor.HttpContext.Request.Headers.TryGetValue("authorization", out var values))
        {
            headers.TryAddWithoutValidation("authorization", values.FirstOrDefault());
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Number of retries after the first attempt; read once, in the constructor.
    /// </summary>
    protected virtual int Retries => 3;

    protected virtual bool TraceForwarding => true;

    /// <summary>
    /// When false, SendAsync makes a single attempt and the policy is bypassed.
    /// </summary>
    protected virtual bool PolyEnabled => true;

    protected virtual bool LoggingEnabled => true;

    /// <summary>
    /// Options come from a name-keyed dictionary in the container; a missing key yields null from
    /// GetValueOrDefault and is reported as CaughtableException.
    /// </summary>
    private static HttpOptions CheckOptions(IServiceProvider provider, string name)
    {
        var option = provider.GetRequiredService<Dictionary<string, HttpOptions>>().GetValueOrDefault(name);

        if (option == null)
        {
            throw new CaughtableException("Chưa có cấu hình của " + name);
        }

        return option;
    }

    /// <summary>
    /// Maps 400–499 to the specific throw hooks, and anything 500 or above to
    /// ThrowInternalServerError. Other codes fall to EnsureSuccessStatusCode, so a 2xx passes
    /// while, e.g., an unfollowed 302 throws HttpRequestException and is retried by the policy.
    /// </summary>
    private async Task CheckResponse(HttpResponseMessage response, CancellationToken token = default)
    {
        var status = response.StatusCode;

        if (status is >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError)
        {
            switch (status)
            {
                case HttpStatusCode.Unauthorized:

                    await ThrowUnauthorized(response, token);

                    break;

                case HttpStatusCode.Forbidden:

                    await ThrowForbidden(response, token);

                    break;

                case HttpStatusCode.NotFound:

                    await ThrowNotFound(response, token);

                    break;

                default:

                    await ThrowCaughtableError(response, token);

                    break;
            }
        }
        else if (status >= HttpStatusCode.InternalServerError)
        {
            await ThrowInternalServerError(response, token);
        }
        else
        {
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// Each throw hook awaits a completed task only so the method can be async. The hook throws
    /// unconditionally, so CheckResponse never reaches the break after it.
    /// </summary>
    protected virtual async Task ThrowUnauthorized(HttpResponseMessage response, CancellationToken token = default)
    {
        await Task.CompletedTask;

        throw new CaughtableException("Bạn chưa được xác thực vào hệ thống");
    }

    protected virtual async Task ThrowForbidden(HttpResponseMessage response, CancellationToken token = default)
    {
        await Task.CompletedTask;

        throw new CaughtableException("Bạn không có quyền truy cập vào hệ thống");
    }

    protected virtual async Task ThrowNotFound(HttpResponseMessage response, CancellationToken token = default)
    {
        await Task.CompletedTask;

        throw new CaughtableException("Hệ thống gặp sự cố về kết nối. Vui lòng liên hệ quản trị viên");
    }

    /// <summary>
    /// Expects the error body to be JSON shaped like MessageResponse, and passes on its Code and
    /// Message. An empty or non-JSON body raises the generic error instead.
    /// </summary>
    protected virtual async Task ThrowCaughtableError(HttpResponseMessage response, CancellationToken token = default)
    {
        // Reads the body with the caller's token; a failure while reading is not caught here and
        // propagates as-is.
        var content = await response.Content.ReadAsStringAsync(token);

        MessageResponse error;

        try
        {
            error = JsonConvert.DeserializeObject<MessageResponse>(content);
        }
        catch (JsonException)
        {
            error = null;
        }

        throw error is null ? new CaughtableException("Có lỗi xảy ra, vui lòng liên hệ quản trị viên") : new CaughtableException(error.Code, error.Message);
    }

    protected virtual async Task ThrowInternalServerError(HttpResponseMessage response,
        CancellationToken token = default)
    {
        await Task.CompletedTask;

        throw new CaughtableException("Có lỗi xảy ra, vui lòng liên hệ quản trị viên");
    }

    /// <summary>
    /// The type argument given to SendAsync only selects the request message type; the raw response
    /// is returned after status checking, and the caller owns it.
    /// </summary>
    protected async Task<HttpResponseMessage> GetAsync(
        string url,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await SendAsync<string>(url, HttpMethod.Get, null, headers, token);
    }

    protected async Task<byte[]> GetByteArrayAsync(
        string url,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<byte[]>(url, HttpMethod.Get, null, headers, token)).Content.ReadAsByteArrayAsync(
            token);
    }

    protected async Task<Stream> GetStreamAsync(
        string url,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        // The returned stream reads from the response, which this method does not dispose.
        return await (await SendAsync<Stream>(url, HttpMethod.Get, null, headers, token)).Content.ReadAsStreamAsync(
            token);
    }

    protected async Task<string> GetStringAsync(
        string url,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<string>(url, HttpMethod.Get, null, headers, token)).Content.ReadAsStringAsync(
            token);
    }

    /// <summary>
    /// Reads the body as text, then deserializes it with Newtonsoft default settings.
    /// </summary>
    protected async Task<T> GetJsonAsync<T>(
        string url,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        var content = await (await SendAsync<T>(url, HttpMethod.Get, null, headers, token))
            .Content.ReadAsStringAsync(token);

        return JsonConvert.DeserializeObject<T>(content);
    }

    protected async Task<HttpResponseMessage> PostAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        // A null body is replaced by JSON for an empty object, so POST always carries content. The
        // other Post variants, and PatchAsync, send no body when content is null.
        content ??= GetJsonContent();

        return await SendAsync<string>(url, HttpMethod.Post, content, headers, token);
    }

    protected async Task<byte[]> PostByteArrayAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<byte[]>(url, HttpMethod.Post, content, headers, token))
            .Content.ReadAsByteArrayAsync(token);
    }

    protected async Task<Stream> PostStreamAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<Stream>(url, HttpMethod.Post, content, headers, token))
            .Content.ReadAsStreamAsync(token);
    }

    protected async Task<string> PostStringAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<string>(url, HttpMethod.Post, content, headers, token))
            .Content.ReadAsStringAsync(token);
    }

    protected async Task<T> PostJsonAsync<T>(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return JsonConvert.DeserializeObject<T>(await (await SendAsync<T>(url, HttpMethod.Post, content, headers, token))
            .Content.ReadAsStringAsync(token));
    }

    protected async Task<HttpResponseMessage> PutAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        // Same empty-object default as PostAsync; the other Put variants send no body for null
        // content.
        content ??= GetJsonContent();

        return await SendAsync<string>(url, HttpMethod.Put, content, headers, token);
    }

    protected async Task<byte[]> PutByteArrayAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<byte[]>(url, HttpMethod.Put, content, headers, token))
            .Content.ReadAsByteArrayAsync(token);
    }

    protected async Task<Stream> PutStreamAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<Stream>(url, HttpMethod.Put, content, headers, token))
            .Content.ReadAsStreamAsync(token);
    }

    protected async Task<string> PutStringAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<string>(url, HttpMethod.Put, content, headers, token))
            .Content.ReadAsStringAsync(token);
    }

    protected async Task<T> PutJsonAsync<T>(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return JsonConvert.DeserializeObject<T>(await (await SendAsync<T>(url, HttpMethod.Put, content, headers, token))
            .Content.ReadAsStringAsync(token));
    }

    protected async Task<HttpResponseMessage> DeleteAsync(
        string url,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        // DELETE helpers never attach content.
        return await SendAsync<string>(url, HttpMethod.Delete, null, headers, token);
    }

    protected async Task<byte[]> DeleteByteArrayAsync(
        string url,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<byte[]>(url, HttpMethod.Delete, null, headers, token))
            .Content.ReadAsByteArrayAsync(token);
    }

    protected async Task<Stream> DeleteStreamAsync(
        string url,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<Stream>(url, HttpMethod.Delete, null, headers, token))
            .Content.ReadAsStreamAsync(token);
    }

    protected async Task<string> DeleteStringAsync(
        string url,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<string>(url, HttpMethod.Delete, null, headers, token))
            .Content.ReadAsStringAsync(token);
    }

    protected async Task<T> DeleteJsonAsync<T>(
        string url,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return JsonConvert.DeserializeObject<T>(
            await (await SendAsync<T>(url, HttpMethod.Delete, null, headers, token))
                .Content.ReadAsStringAsync(token));
    }

    protected async Task<HttpResponseMessage> PatchAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await SendAsync<string>(url, HttpMethod.Patch, content, headers, token);
    }

    protected async Task<byte[]> PatchByteArrayAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<byte[]>(url, HttpMethod.Patch, content, headers, token))
            .Content.ReadAsByteArrayAsync(token);
    }

    protected async Task<Stream> PatchStreamAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<Stream>(url, HttpMethod.Patch, content, headers, token))
            .Content.ReadAsStreamAsync(token);
    }

    protected async Task<string> PatchStringAsync(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return await (await SendAsync<string>(url, HttpMethod.Patch, content, headers, token))
            .Content.ReadAsStringAsync(token);
    }

    protected async Task<T> PatchJsonAsync<T>(
        string url,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        return JsonConvert.DeserializeObject<T>(
            await (await SendAsync<T>(url, HttpMethod.Patch, content, headers, token))
                .Content.ReadAsStringAsync(token));
    }

    /// <summary>
    /// Gives callers a header collection to fill and pass as the headers argument; SendAsync copies
    /// its entries onto each request.
    /// </summary>
    protected static HttpHeaders CreateHttpHeaders()
    {
        return new MelnorenHttpHeaders();
    }

    protected static IMelnorenContent GetJsonContent(object value = null)
    {
        // Null becomes a fresh object, so the JSON carries an empty object rather than null.
        return IMelnorenContent.CreateJsonContent(value ?? new object());
    }

    /// <summary>
    /// Null maps yields an empty form body.
    /// </summary>
    protected static FormUrlEncodedContent GetFormContent(Dictionary<string, string> maps = null)
    {
        return new FormUrlEncodedContent(maps ?? new Dictionary<string, string>());
    }

    private async Task<HttpResponseMessage> SendAsync<TResponse>(
        string url,
        HttpMethod method,
        IMelnorenContent content = null,
        HttpHeaders headers = null,
        CancellationToken token = default)
    {
        // Local function holding one complete attempt; the retry policy calls it again on each
        // retry with its own cancellation token.
        async Task<HttpResponseMessage> Send(CancellationToken cancellation)
        {
            var client = await GetClient();

            // Base address, then class path, then call URL, each joined by AppendUri.
            var uri = client.BaseAddress.AppendUri(_path).AppendUri(url);

            // GetHttpContent is called inside Send, so it runs once per attempt.
            var message = new MelnorenHttpRequestMessage<TResponse>
            {
                Method = method,

                RequestUri = uri,

                Content = content?.GetHttpContent(),
            };

            // Per-call headers go on the message itself, alongside the client's default headers,
            // and are added without validation.
            if (headers != null)
            {
                foreach (var (key, value) in headers)
                {
                    message.Headers.TryAddWithoutValidation(key, value);
                }
            }

            var response = await client.SendAsync(message, cancellation);

            // Runs inside the attempt, so exceptions it raises reach the retry policy.
            await CheckResponse(response, cancellation);

            return response;
        }

        // Passes the caller's token to the policy, which hands it to Send on every attempt;
        // cancellation therefore stops retries as well as the current request.
        return PolyEnabled ? await _policy.ExecuteAsync((c) => Send(c), token) : await Send(token);
    }
}
