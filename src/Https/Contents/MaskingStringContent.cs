/*
 * A string body that is sent as given but logged only in encrypted form. The original text is kept
 * in _content for that purpose.
 */
using System.Net.Http;
using System.Text;
using Melnoren.Ciphers;
using Melnoren.Https.Contents.Abstractions;

namespace Melnoren.Https.Contents;

internal class MaskingStringContent : StringContent, IMelnorenContent
{
   private readonly string _content;

   public MaskingStringContent(string content): base(content)
   {
      _content = content;
   }

   public MaskingStringContent(string content, Encoding encoding) : base(content, encoding)
   {
      _content = content;
   }

   public MaskingStringContent(string content, Encoding encoding, string mediaType) : base(content, encoding, mediaType)
   {
      _content = content;
   }

   public HttpContent GetHttpContent() => this;
   /// <summary>
   /// Encryption runs on every GetContent call. The key comes from the masking_key setting, or from
   /// the built-in default when that setting is absent.
   /// </summary>
   public Task<string> GetContent() => Task.FromResult(RijndaelCipher.EncryptRijndael(_content, AppSettings.Get("masking_key") ?? "YOUR_MASKING_KEY"));
}
