/*
 * Registers Elasticsearch services from the "elastic" configuration section. Without that section,
 * only a distributed memory cache is added. With the section but an empty url, nothing is
 * registered at all. Otherwise the options, a singleton client and a health check named "elastic"
 * are registered.
 */
using Melnoren.Persistences.Elasticsearch.Healths;
using Melnoren.Persistences.Elasticsearch.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Nest;

namespace Melnoren.Persistences.Elasticsearch;

internal static class ElasticsearchExtensions
{
    public static void AddMelnorenElasticsearch(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("elastic");
        if (!section.Exists())
        {
            services.AddDistributedMemoryCache();
            return;
        }

        var elastic = new ElasticsearchOptions(section);
        if (elastic.IsConfigured)
        {
            services.AddSingleton<ElasticsearchOptions>(elastic);
            // The factory runs on first resolve and builds one client with basic authentication
            // from the stored url, username and password.
            services.AddSingleton<IElasticClient>(provider =>
            {
                var settings = new ConnectionSettings(new Uri(elastic.Url))
                    .BasicAuthentication(elastic.Username, elastic.Password);
                return new ElasticClient(settings);
            });

            services.AddHealthChecks()
            .AddElasticsearch();
        }
    }

    private static IHealthChecksBuilder AddElasticsearch(this IHealthChecksBuilder builder, HealthStatus? failureStatus = default, IEnumerable<string>? tags = null, TimeSpan? timeout = default)
    {
        // The check resolves the singleton client from the container rather than building its own.
        return builder.Add(new HealthCheckRegistration("elastic", sp => new ElasticsearchHealthCheck(sp.GetRequiredService<IElasticClient>()), failureStatus, tags, timeout));
    }
}
