using Amazon.S3;
using Amazon.S3.Model;
using Melnoren.Https;
using Melnoren.Storages.Abstractions;
using Melnoren.Storages.S3.Options;

namespace Melnoren.Storages.S3;

/// <summary>
/// Stores files as objects of the configured bucket, addressed path style like S3HealthCheck.
/// </summary>
internal class S3StorageProvider : IStorageProvider
{
    private readonly S3Options _options;
    private readonly AmazonS3Client _client;

    public S3StorageProvider(S3Options options)
    {
        _options = options;
        _client = new AmazonS3Client(_options.Access, _options.Secret, new AmazonS3Config
        {
            ServiceURL = _options.Url,
            ForcePathStyle = true
        });
    }

    /// <summary>
    /// Returns the object's name, its version id (empty where the bucket keeps no versions) and
    /// its url.
    /// </summary>
    public async Task<(string, string, string)> UploadAsync(string name, Stream stream)
    {
        var response = await _client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = _options.Bucket,
            Key = name,
            InputStream = stream,
            // Not every S3-compatible server reads aws-chunked bodies, so the payload is signed whole.
            UseChunkEncoding = false
        });

        return (name, response.VersionId ?? string.Empty, _options.Url.AppendUri($"{_options.Bucket}/{name}").ToString());
    }

    public async Task<MemoryStream> DownloadAsync(string name, string version = default)
    {
        using var response = await _client.GetObjectAsync(new GetObjectRequest
        {
            BucketName = _options.Bucket,
            Key = name,
            VersionId = version
        });

        var memory = new MemoryStream();
        await response.ResponseStream.CopyToAsync(memory);
        memory.Position = 0;
        return memory;
    }

    public async Task DeleteAsync(string name, string version = default)
    {
        await _client.DeleteObjectAsync(new DeleteObjectRequest
        {
            BucketName = _options.Bucket,
            Key = name,
            VersionId = version
        });
    }
}
