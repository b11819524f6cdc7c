/*
 * Implements the directory, stream and file name helpers behind the IO extension methods.
 */
namespace Melnoren;

internal static class IOHelpers
{
    internal static void CreateDirectory(string path)
    {
        new DirectoryInfo(path).CreateDirectory();
    }

    /// <summary>
    /// The recursion creates missing ancestors first. With only /a present, asking for /a/b/c
    /// climbs to /a and stops because it exists, then creates /a/b and then /a/b/c.
    /// </summary>
    internal static void CreateDirectory(DirectoryInfo? current)
    {
        if (current is null || current.Exists) return;

        CreateDirectory(current.Parent);

        current.Create();
    }

    internal static byte[] GetBuffers(Stream? stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    internal static async Task<byte[]> GetBuffersAsync(Stream? stream, CancellationToken cancellation = default)
    {
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, cancellation);
        return ms.ToArray();
    }

    internal static MemoryStream GetStream(string value)
    {
        return new MemoryStream(value.GetBuffers());
    }

    internal static MemoryStream GetStream(byte[] buffers)
    {
        return new MemoryStream(buffers);
    }

    /// <summary>
    /// Directory parts are dropped and only the bare name goes through ToSeoUrl. The extension, dot
    /// included, is kept as is, so "docs/My File.PDF" ends with ".PDF".
    /// </summary>
    public static string FileNormalize(string filename)
    {
        var fn = Path.GetFileNameWithoutExtension(filename).ToSeoUrl();
        var ext = Path.GetExtension(filename);
        return fn + ext;
    }
}
