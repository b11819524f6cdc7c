/*
 * A byte-array request body whose log text is always the fixed string "<binary>", so the raw bytes
 * do not reach the logs.
 */
using System.Net.Http;
using Melnoren.Https.Contents.Abstractions;

namespace Melnoren.Https.Contents;

internal class BinaryContent: ByteArrayContent, IMelnorenContent
{
   public HttpContent GetHttpContent() => this;
   public Task<string> GetContent() => Task.FromResult("<binary>");

   public BinaryContent(byte[] content): base(content)
   {
   }

   public BinaryContent(Stream stream) : base(stream.GetBuffers())
   {
   }
}
