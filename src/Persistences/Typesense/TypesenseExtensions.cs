/*
 * Registers a Typesense client from the "typesense" section when both host and secret are set. The
 * client uses a single node and the secret as its API key, and a URL health check is added as
 * well. Unlike the other stores, a missing section registers nothing, not even a memory cache.
 */
using Melnoren.Persistences.Typesense.Options;
using Microsoft.Extensions.DependencyInjection;
using Typesense.Setup;

namespace Melnoren.Persistences.Typesense;

internal static class TypesenseExtensions
{
    public static void AddMelnorenTypesense(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("typesense");
        if (!section.Exists())
        {
            return;
        }

        var typesense = new TypesenseOptions(section);
        if (typesense.IsConfigured)
        {
            services.AddSingleton<TypesenseOptions>(typesense);

            services.AddTypesenseClient(
                config =>
                    {
                        config.ApiKey = typesense.Secret;
                        config.Nodes = new List<Node>
                        {
                            new Node
                            {
                                Host = typesense.Host,
                                Port = typesense.Port,
                                Protocol = typesense.Protocol,
                            },
                        };
                    });

            services.AddHealthChecks()
            .AddTypesense(typesense);
        }
    }

    private static IHealthChecksBuilder AddTypesense(this IHealthChecksBuilder builder, TypesenseOptions options)
    {
        var uri = new UriBuilder(options.Protocol, options.Host, ConvertUtils.GetInt32(options.Port, 8108), "health");
        return builder.AddUrlGroup(uri.Uri, "typesense");
    }
}
