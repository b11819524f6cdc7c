/*
 * Registers MongoDB support from the "mongo" configuration section. It builds one client and one
 * database from that section, registers them as singletons with a generic repository, and adds a
 * health check that uses the registered database. If the section is absent, nothing is registered.
 * GetRepository builds repositories directly from a service provider.
 */
using Melnoren.Entities;
using Melnoren.Services.Mongo.Healths;
using Melnoren.Services.Mongo.Options;
using Melnoren.Services.Mongo.Repositories;
using Melnoren.Services.Mongo.Repositories.Abstractions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using MongoDB.Driver;

namespace Melnoren.Services.Mongo;

internal static class MongoExtensions
{
    public static void UseMelnorenMongo(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("mongo");

        // Without this section, no client, database, repository or health check is registered.
        if (!section.Exists())
        {
            return;
        }

        var options = new MongoOptions(section);
        var client = GetClient(options);
        var database = client.GetDatabase(options.Database);

        services.AddSingleton(options);
        services.AddSingleton(client);
        services.AddSingleton(database);
        // Open generic registration, so each IMongoRepository<T> resolves to a single
        // MongoRepository<T> per entity type.
        services.AddSingleton(typeof(IMongoRepository<>), typeof(MongoRepository<>));

        services.AddHealthChecks().AddMongo();
    }

    private static IHealthChecksBuilder AddMongo(this IHealthChecksBuilder builder,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = null,
        TimeSpan? timeout = default)
    {
        // The factory resolves IMongoDatabase only when the check runs. A null failureStatus makes
        // the health-check framework report Unhealthy on failure.
        return builder.Add(new HealthCheckRegistration("mongo",
            sp => new MongoHealthCheck(sp.GetRequiredService<IMongoDatabase>()), failureStatus, tags, timeout));
    }

    /// <summary>
    /// Creates a new repository on each call instead of resolving the registered singleton.
    /// </summary>
    public static IMongoRepository<T> GetRepository<T>(this IServiceProvider provider) where T : BaseEntity
    {
        return new MongoRepository<T>(provider);
    }

    public static IMongoRepository<T> GetRepository<T>(this IServiceProvider provider, string name)
        where T : BaseEntity
    {
        return new MongoRepository<T>(provider, name);
    }

    private static IMongoClient GetClient(MongoOptions options)
    {
        var settings = MongoClientSettings.FromConnectionString(options.ConnectionString);

        // Set after parsing, so this pool size replaces any maxPoolSize given in the connection
        // string.
        settings.MaxConnectionPoolSize = 256;

        return new MongoClient(settings);
    }
}
