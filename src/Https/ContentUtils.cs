/*
 * Turns HTTP request and response bodies into HttpTracingContent records that pair lowercased
 * headers with a traceable form of the body. Request content is routed first by its concrete type
 * and then by media type. JSON becomes a parsed token, other text is encrypted with the configured
 * masking key, and form fields become a dictionary without the configured masked fields. Multipart
 * parts are traced recursively, and anything else is marked as binary. Response content is routed
 * by media type and then by the type the caller expects.
 */
using System.Collections.Concurrent;
using System.Web;
using Melnoren.Ciphers;
using Melnoren.Https.Contents;
using Melnoren.Https.Models;
using Melnoren.Serializations.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melnoren.Https;

public static class ContentUtils
{
    /// <summary>
    /// Flattens the header collections into one dictionary keyed by lowercased name, joining a
    /// header's multiple values with "|".
    /// </summary>
    private static Dictionary<string, string> GetHeaders(params System.Net.Http.Headers.HttpHeaders[] headers)
    {
        return headers
            .SelectMany(x => x)
            .ToDictionary(x => x.Key.ToLower(), x => string.Join("|", x.Value.ToList()));
    }

    internal static HttpTracingContent GetBinaryTracingContent(Dictionary<string, string> headers)
    {
        return new()
        {
            Headers = headers,
            Content = "<binary>"
        };
    }

    /// <summary>
    /// With no value, an empty object is serialized, so the encrypted text stands for "{}"; without
    /// a masking_key setting a fixed literal key is used.
    /// </summary>
    internal static HttpTracingContent GetMaskingTracingContent(Dictionary<string, string> headers, object value = null)
    {
        var json = JsonConvert.SerializeObject(value ?? new());
        return new()
        {
            Headers = headers,
            Content = json.EncryptRijndael(AppSettings.Get("masking_key") ?? "<masking-key>")
        };
    }

    internal static HttpTracingContent GetMaskingTracingContent(Dictionary<string, string> headers, string value)
    {
        return new()
        {
            Headers = headers,
            Content = value.EncryptRijndael(AppSettings.Get("masking_key") ?? "<masking-key>")
        };
    }

    internal static HttpTracingContent GetJsonTracingContent(Dictionary<string, string> headers, string json)
    {
        return new()
        {
            Headers = headers,
            Content = JToken.Parse(json)
        };
    }

    internal static HttpTracingContent GetJsonTracingContent(Dictionary<string, string> headers, object value = null)
    {
        // JToken takes arrays, lists and objects alike; a null value becomes an empty object.
        var token = JToken.FromObject(value ?? new());
        // Serializing again with the project's serializer settings applies those settings to the
        // token before it is parsed back.
        var json = JsonConvert.SerializeObject(token, JsonExtensions.GetMelnorenSerializerSettings());
        return new()
        {
            Headers = headers,
            Content = JToken.Parse(json)
        };
    }

    internal static async Task<HttpTracingContent> GetRequestTracingContentAsync(HttpContent content)
    {
        switch (content)
        {
            case null:
                return new();

            case MaskingStringContent:
            {
                var headers = GetHeaders(content.Headers);
                // The body of MaskingStringContent is never read; only an encrypted empty object
                // reaches the trace.
                return GetMaskingTracingContent(headers);
            }

            case JsonStringContent jsonContent:
            {
                var headers = GetHeaders(content.Headers);
                var json = await jsonContent.GetContent();
                return GetJsonTracingContent(headers, json);
            }

            // This guarded case must precede the plain TextStringContent case so that text
            // declared as JSON is parsed rather than encrypted; JToken.Parse throws if the text is
            // not valid JSON.
            case TextStringContent textContent when content.Headers.ContentType?.MediaType.IsJsonContent() == true:
            {
                var headers = GetHeaders(content.Headers);
                var json = await textContent.GetContent();
                return GetJsonTracingContent(headers, json);
            }

            case TextStringContent textContent:
            {
                var headers = GetHeaders(content.Headers);
                var text = await textContent.GetContent();
                return GetMaskingTracingContent(headers, text);
            }

            case FormContent formContent:
            {
                var headers = GetHeaders(content.Headers);
                // The masking setting is a comma-separated list of field names matched without
                // regard to case; empty entries are dropped, so a missing setting masks nothing.
                var masking = (AppSettings.Get("masking") ?? string.Empty)
                    .Split(",")
                    .Where(x => !string.IsNullOrEmpty(x))
                    .ToList();
                var entries = (await formContent.GetContent()).Split('&');
                var queries = new Dictionary<string, string>();
                foreach (var item in entries)
                {
                    // Example: "a=1&b=x%20y&a=2" gives {a: "1|2", b: "x y"}; a pair without "="
                    // gets an empty value, and with "k=a=b" only "a" is kept.
                    var kvp = item.Split('=');
                    var key = HttpUtility.UrlDecode(kvp.ElementAtOrDefault(0));
                    var value = HttpUtility.UrlDecode(kvp.ElementAtOrDefault(1)) ?? string.Empty;
                    // Masked fields are left out of the trace entirely rather than encrypted.
                    if (key == null || masking.Any(masking => string.Equals(masking, key, StringComparison.CurrentCultureIgnoreCase)))
                        continue;
                    // A key that appears twice in the form keeps all its values, joined with "|".
                    queries[key] = queries.TryGetValue(key, out var first) ? first + "|" + value : value;
                }

                return GetJsonTracingContent(headers, queries);
            }

            case BinaryContent _:
            {
                var headers = GetHeaders(content.Headers);
                return GetBinaryTracingContent(headers);
            }

            case MultipartContent multipartContent:
            {
                var headers = GetHeaders(content.Headers);
                var contents = new List<HttpTracingContent>();
                // Each part goes through this same method, so a multipart part nested inside
                // another gives a nested list.
                foreach (var item in multipartContent)
                {
                    contents.Add(await GetRequestTracingContentAsync(item));
                }

                return new()
                {
                    Headers = headers,
                    Content = contents
                };
            }

            // Other HttpContent types are classified only by media type: JSON is parsed, text is
            // encrypted, and the rest falls to binary.
            case not null when content.Headers.ContentType?.MediaType.IsJsonContent() == true:
            {
                var headers = GetHeaders(content.Headers);
                var json = await content.ReadAsStringAsync();
                return GetJsonTracingContent(headers, json);
            }

            case not null when content.Headers.ContentType?.MediaType.IsTextContent() == true:
            {
                var headers = GetHeaders(content.Headers);
                var text = await content.ReadAsStringAsync();
                return GetMaskingTracingContent(headers, text);
            }

            default:
            {
                var headers = GetHeaders(content.Headers);
                return GetBinaryTracingContent(headers);
            }
        }
    }

    /// <summary>
    /// The body is read only when its media type is JSON or text; anything else is traced as binary
    /// without reading it.
    /// </summary>
    internal static async Task<HttpTracingContent> GetResponseTracingContentAsync(this HttpContent content, Type type)
    {
        if (content == null)
        {
            return new();
        }

        var headers = GetHeaders(content.Headers);
        if (content.Headers.ContentType?.MediaType.IsJsonContent() != true && content.Headers.ContentType?.MediaType.IsTextContent() != true)
        {
            return GetBinaryTracingContent(headers);
        }

        var json = await content.ReadAsStringAsync();
        return GetHttpTracingContent(headers, json, type);
    }

    /// <summary>
    /// Stream or byte[] results are traced as binary whatever the body holds, and string results
    /// are encrypted. Other types are deserialized into the expected type and then serialized
    /// again, so JSON members the type lacks do not appear in the trace, and a "null" body becomes
    /// an empty object.
    /// </summary>
    internal static HttpTracingContent GetHttpTracingContent(Dictionary<string, string> headers, string json, Type type)
    {
        if (type == typeof(Stream) || type == typeof(byte[]))
        {
            return GetBinaryTracingContent(headers);
        }

        if (type == typeof(string))
        {
            return GetMaskingTracingContent(headers, json);
        }

        var model = JsonConvert.DeserializeObject(json, type);
        return GetJsonTracingContent(headers, model);
    }
}
