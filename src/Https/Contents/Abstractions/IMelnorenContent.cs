/*
 * Wraps HTTP request bodies so each one yields both the HttpContent to send and a text form for
 * logs through GetContent. The static factories choose the implementation: binary, form,
 * multipart, JSON, plain text, or masking content whose log text is encrypted.
 */
using System.Net.Http;
using Melnoren.Models;
using Newtonsoft.Json;

namespace Melnoren.Https.Contents.Abstractions;

public interface IMelnorenContent
{
   public HttpContent GetHttpContent();
   public Task<string> GetContent();

   public static IMelnorenContent CreateBinaryContent(byte[] buffers) => new BinaryContent(buffers);
   public static IMelnorenContent CreateBinaryContent(Stream stream) => new BinaryContent(stream);

   public static IMelnorenContent CreateFormContent(IEnumerable<KeyValuePair<string, string>> pairs) => new FormContent(pairs);

   public static IMelnorenMultipartContent CreateMultipartContent() => new MelnorenMultipartContent();

   public static IMelnorenContent CreateJsonContent(object? value) => new JsonStringContent(value!);
   public static IMelnorenContent CreateTextContent(string? value) => new TextStringContent(value!);
   public static IMelnorenContent CreateMaskingContent(string? value) => new MaskingStringContent(value!);
   /// <summary>
   /// This overload serializes the object to JSON first, so the masked log text is the encrypted
   /// JSON.
   /// </summary>
   public static IMelnorenContent CreateMaskingContent(object? value) => new MaskingStringContent(JsonConvert.SerializeObject(value));
}
