/*
 * Declares named blob storage: upload a stream, download it into memory, or delete, each with an
 * optional version.
 */
using System.IO;
using System.Threading.Tasks;
namespace Melnoren.Storages.Abstractions;
public interface IStorageProvider
{
    Task<(string, string, string)> UploadAsync(string name, Stream stream);
    Task<MemoryStream> DownloadAsync(string name, string version = default);
    Task DeleteAsync(string name, string version = default);
}
