/*
 * Builds MelnorenFile records from streams, byte arrays or uploaded form files, and wraps bytes,
 * streams, plain text or JSON as HttpContent for outgoing requests.
 */
using System.Net.Http.Headers;
using System.Text;
using Melnoren.Models;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Melnoren;

/// <summary>
/// Builders for MelnorenFile records and outgoing HTTP bodies.
/// </summary>
internal class HttpContentUtils
{
    internal static MelnorenFile ToMelnorenFile(Stream stream, string name, string filename)
    {
        // Rewinding a seekable stream makes the record hold the whole content even if part of it
        // was read before. A non-seekable stream is copied from its current position.
        if (stream.CanSeek)
            stream.Seek(0, SeekOrigin.Begin);

        var buffers = stream.GetBuffers();
        return ToMelnorenFile(buffers, name, filename);
    }

    internal static MelnorenFile ToMelnorenFile(byte[] buffers, string name, string filename)
    {
        return new MelnorenFile
        {
            Name = name,
            FileName = filename,
            Buffers = buffers,
            Length = buffers.Length
        };
    }

    internal static MelnorenFile ToMelnorenFile(IFormFile file)
    {
        // Name is the form field name and FileName is the file name the client supplied for the
        // upload.
        return ToMelnorenFile(file.OpenReadStream(), file.Name, file.FileName);
    }

    internal static HttpContent ToHttpContent(byte[] buffers)
    {
        return new ByteArrayContent(buffers);
    }

    internal static HttpContent ToHttpContent(Stream stream)
    {
        if (stream.CanSeek)
            stream.Seek(0, SeekOrigin.Begin);

        return new ByteArrayContent(stream.GetBuffers());
    }

    internal static HttpContent ToStringHttpContent(string value, string media = "text/plain")
    {
        return new StringContent(value, Encoding.UTF8, media);
    }

    internal static HttpContent ToJsonHttpContent(string value)
    {
        return new StringContent(value, Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// A string argument binds to the overload above and is sent as is, so JSON that is already
    /// serialized is not quoted a second time. Other objects are serialized with Newtonsoft.Json.
    /// </summary>
    internal static HttpContent ToJsonHttpContent(object value)
    {
        var stringObject = JsonConvert.SerializeObject(value);

        return new StringContent(stringObject, Encoding.UTF8, "application/json");
    }
}
