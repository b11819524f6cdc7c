/*
 * A plain string body whose log text is exactly the string that is sent. The constructors mirror
 * StringContent so callers can set the encoding and media type; _content keeps the text for
 * logging.
 */
using System.Net.Http;
using System.Text;
using Melnoren.Https.Contents.Abstractions;

namespace Melnoren.Https.Contents;

internal class TextStringContent : StringContent, IMelnorenContent
{
   private readonly string _content;

   public TextStringContent(string content): base(content)
   {
      _content = content;
   }

   public TextStringContent(string content, Encoding encoding) : base(content, encoding)
   {
      _content = content;
   }

   public TextStringContent(string content, Encoding encoding, string mediaType) : base(content, encoding, mediaType)
   {
      _content = content;
   }

   public HttpContent GetHttpContent() => this;
   public Task<string> GetContent() => Task.FromResult(_content);
}
