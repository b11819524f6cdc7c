/*
 * Registers OpenSearch services from the "opensearch" configuration section. A missing section
 * adds only a distributed memory cache, and a section with an empty url registers nothing.
 * Otherwise the options, a lazily built singleton client with basic authentication, and a health
 * check named "opensearch" that resolves that client are registered.
 */
using Melnoren.Persistences.OpenSearch.Healths;
using Melnoren.Persistences.OpenSearch.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using OpenSearch.Client;

namespace Melnoren.Persistences.OpenSearch;

internal static class OpenSearchExtensions
{
    public static void AddMelnorenOpenSearch(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("opensearch");
        if (!section.Exists())
        {
            services.AddDistributedMemoryCache();
            return;
        }

        var opensearch = new OpenSearchOptions(section);
        if (opensearch.IsConfigured)
        {
            services.AddSingleton<OpenSearchOptions>(opensearch);
            services.AddSingleton<IOpenSearchClient>(provider =>
            {
                // global:: resolves the library's namespace from the root, because inside
                // Melnoren.Persistences.OpenSearch the bare name OpenSearch would mean that
                // enclosing namespace.
                var settings = new global::OpenSearch.Client.ConnectionSettings(new Uri(opensearch.Url))
                    .BasicAuthentication(opensearch.Username, opensearch.Password);
                return new OpenSearchClient(settings);
            });

            services.AddHealthChecks()
            .AddOpenSearch();
        }
    }

    private static IHealthChecksBuilder AddOpenSearch(this IHealthChecksBuilder builder, HealthStatus? failureStatus = default, IEnumerable<string>? tags = null, TimeSpan? timeout = default)
    {
        return builder.Add(new HealthCheckRegistration("opensearch", sp => new OpenSearchHealthCheck(sp.GetRequiredService<IOpenSearchClient>()), failureStatus, tags, timeout));
    }
}
