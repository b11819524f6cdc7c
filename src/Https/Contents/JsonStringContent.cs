using System.Net.Http;
using System.Text;
using Melnoren.Https.Contents.Abstractions;
using Melnoren.Serializations.Json;
using Newtonsoft.Json;

namespace Melnoren.Https.Contents;

/// <summary>
/// The JSON is serialized once at construction, so later changes to the value are not sent.
/// </summary>
internal class JsonStringContent: StringContent, IMelnorenContent
{
   private readonly object _value;

   public JsonStringContent(object value): base(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json")
   { 
      _value = value;
   }

   public JsonStringContent(object value, JsonSerializerSettings settings): base(JsonConvert.SerializeObject(value, settings), Encoding.UTF8, "application/json")
   {
      _value = value;
   }

   public HttpContent GetHttpContent() => this;
   /// <summary>
   /// Log text is re-serialized with the Melnoren settings, so it may differ from the body actually
   /// sent.
   /// </summary>
   public Task<string> GetContent() => Task.FromResult(JsonConvert.SerializeObject(_value, JsonExtensions.GetMelnorenSerializerSettings()));
}
