/*
 * Reports S3 storage health by listing objects in the configured bucket with the configured
 * credentials and endpoint. The client configuration is built once, in the constructor. Each check
 * creates and disposes its own client.
 */
using Amazon.S3;
using Melnoren.Storages.S3.Options;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Melnoren.Storages.S3.Healths;

internal class S3HealthCheck : IHealthCheck
{
    private readonly AmazonS3Config _config;
    private readonly S3Options _options;


    public S3HealthCheck(S3Options options)
    {
        _options = options;
        // Path-style addressing puts the bucket name in the URL path rather than the host name.
        _config = new AmazonS3Config
        {
            ServiceURL = _options.Url,
            ForcePathStyle = true
        };
    }
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = new AmazonS3Client(_options.Access, _options.Secret, _config);
            await client.ListObjectsAsync(_options.Bucket, cancellationToken);

            return HealthCheckResult.Healthy();
        }
        catch (Exception e)
        {
            // Any exception, including cancellation, becomes the status set on the registration,
            // with the exception attached.
            return new HealthCheckResult(context.Registration.FailureStatus, exception: e);
        }
    }
}
