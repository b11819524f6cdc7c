/*
 * Adds extension methods that create directory trees, read files that may not exist, and move data
 * between streams, byte arrays and memory streams. The directory and stream methods forward to
 * IOHelpers.
 */
using Microsoft.VisualBasic;

namespace Melnoren;

public static class IOExtensions
{
    public static void CreateDirectory(this DirectoryInfo current)
    {
        IOHelpers.CreateDirectory(current);
    }

    /// <summary>
    /// A missing file gives an empty string, not null, so callers need not check that it exists; an
    /// existing file is read in full.
    /// </summary>
    public static string? ReadAllTextIfExists(this string path)
    {
        if (!File.Exists(path)) return string.Empty;
        return File.ReadAllText(path);
    }

    public static byte[]? ReadAllBytesIfExists(this string path)
    {
        if (!File.Exists(path)) return Array.Empty<byte>();
        return File.ReadAllBytes(path);
    }

    public static string[]? ReadAllLinesIfExists(this string path)
    {
        if (!File.Exists(path)) return Array.Empty<string>();
        return File.ReadAllLines(path);
    }

    /// <summary>
    /// The existence check runs synchronously. A missing file returns an already completed task
    /// holding an empty string, and an existing file is read by File.ReadAllTextAsync.
    /// </summary>
    public static Task<string?> ReadAllTextAsyncIfExists(this string path, CancellationToken cancellation = default)
    {
        if (!File.Exists(path)) return Task.FromResult<string?>(string.Empty);
        return File.ReadAllTextAsync(path, cancellation);
    }

    public static Task<byte[]?> ReadAllBytesAsyncIfExists(this string path, CancellationToken cancellation = default)
    {
        if (!File.Exists(path)) return Task.FromResult<byte[]?>(Array.Empty<byte>());
        return File.ReadAllBytesAsync(path, cancellation);
    }

    public static Task<string[]?> ReadAllLinesAsyncIfExists(this string path, CancellationToken cancellation = default)
    {
        if (!File.Exists(path)) return Task.FromResult<string[]?>(Array.Empty<string>());
        return File.ReadAllLinesAsync(path, cancellation);
    }

    /// <summary>
    /// Reads from the stream's current position to its end, and the stream is neither rewound nor
    /// disposed.
    /// </summary>
    public static byte[] GetBuffers(this Stream? stream)
    {
        return IOHelpers.GetBuffers(stream);
    }

    public static Task<byte[]> GetBuffersAsync(this Stream? stream, CancellationToken cancellation = default)
    {
        return IOHelpers.GetBuffersAsync(stream, cancellation);
    }

    public static MemoryStream GetStream(this string value)
    {
        return IOHelpers.GetStream(value);
    }

    public static MemoryStream GetStream(this byte[] buffers)
    {
        return IOHelpers.GetStream(buffers);
    }
}
