/*
 * A URL-encoded form body. Its log text is the encoded body itself, read back through
 * ReadAsStringAsync, for example a=1&b=2.
 */
using System.Net.Http;
using Melnoren.Https.Contents.Abstractions;

namespace Melnoren.Https.Contents;

internal class FormContent: FormUrlEncodedContent, IMelnorenContent
{
   public FormContent(IEnumerable<KeyValuePair<string, string>> nameValueCollection) : base(nameValueCollection)
   {
   }

   public HttpContent GetHttpContent() => this;
   public Task<string> GetContent() => ReadAsStringAsync();
}
