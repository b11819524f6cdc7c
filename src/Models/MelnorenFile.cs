/*
 * Carries a file's names, length and bytes; the strings and the buffer start empty, not null.
 */
namespace Melnoren.Models;

public class MelnorenFile
{
    public string Name { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long Length { get; set; }
    public byte[] Buffers { get; set; } = Array.Empty<byte>();
}
