/*
 * A multipart form body built by chaining Add calls. Each call unwraps an IMelnorenContent into
 * its HttpContent part and returns this. The multipart's own log text is empty, so its parts are
 * not logged.
 */
using System.Net.Http;
using Melnoren.Https.Contents.Abstractions;
using Melnoren.Models;

namespace Melnoren.Https.Contents;

internal class MelnorenMultipartContent : MultipartFormDataContent, IMelnorenMultipartContent
{
   public IMelnorenMultipartContent Add(IMelnorenContent content)
   {
      Add(content.GetHttpContent());
      return this;
   }

   public IMelnorenMultipartContent Add(string name, IMelnorenContent content)
   {
      Add(content.GetHttpContent(), name);
      return this;
   }

   public IMelnorenMultipartContent Add(string name, IMelnorenContent content, string fileName)
   {
      Add(content.GetHttpContent(), name, fileName);
      return this;
   }

   public IMelnorenMultipartContent Add(MelnorenFile file)
   {
      // A MelnorenFile becomes a binary part named file.Name, with file.FileName as its filename.
      Add(new BinaryContent(file.Buffers), file.Name, file.FileName);
      return this;
   }

   public HttpContent GetHttpContent() => this;
   public Task<string> GetContent() => Task.FromResult("");
}
