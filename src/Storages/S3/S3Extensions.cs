using Melnoren.Storages.Abstractions;
using Melnoren.Storages.S3.Healths;
using Melnoren.Storages.S3.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Melnoren.Storages.S3;

internal static class S3Extensions
{
    /// <summary>
    /// Registers the S3 storage provider and its health check only when the "s3" section names a
    /// url; otherwise nothing is registered.
    /// </summary>
    public static void AddMelnorenS3(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("s3");
        if (!section.Exists())
        {
            return;
        }

        var s3 = new S3Options(section);
        if (s3.IsConfigured)
        {
            services.AddSingleton<S3Options>(s3);
            services.AddSingleton<IStorageProvider, S3StorageProvider>();

            services.AddHealthChecks()
            .Add(new HealthCheckRegistration("s3", sp => new S3HealthCheck(s3), default, default, default));
        }
    }
}
