/*
 * Wires Redis from the "redis" configuration section. With no section, a distributed memory cache
 * stands in; with a section but no url, nothing is registered. Otherwise the options, a
 * Redis-backed distributed cache, a shared lazy connection and a health check named "redis" are
 * added. The cache and the connection both use the same url.
 */
using System.IO;
using Melnoren.Persistences.Redis.Healths;
using Melnoren.Persistences.Redis.Options;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using StackExchange.Redis;

namespace Melnoren.Persistences.Redis;

internal static class RedisExtensions
{
    public static void AddMelnorenRedis(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("redis");
        if (!section.Exists())
        {
            services.AddDistributedMemoryCache();
            return;
        }

        var redis = new RedisOptions(section);
        if (redis.IsConfigured)
        {
            services.AddSingleton<RedisOptions>(redis);
            // This makes IDistributedCache Redis-backed; it is configured separately from the lazy
            // connection below, but through the same url.
            services.AddStackExchangeRedisCache(options => options.Configuration = redis.Url);
            // Registered as a singleton, so every user shares one connection, opened on the first
            // await. It does not give up when Redis is down at that moment, and reconnects by
            // itself.
            services.AddSingleton<AsyncLazy<IConnectionMultiplexer>>(provider => new AsyncLazy<IConnectionMultiplexer>(async () =>
            {
                return await ConnectionMultiplexer.ConnectAsync(redis.Url, options => options.AbortOnConnectFail = false);
            }));

            services.AddHealthChecks()
            .AddRedis(redis);
        }
    }

    private static IHealthChecksBuilder AddRedis(this IHealthChecksBuilder builder, RedisOptions options, HealthStatus? failureStatus = default, IEnumerable<string>? tags = null, TimeSpan? timeout = default)
    {
        // The options captured here are passed straight in, so the check needs nothing from the
        // container.
        return builder.Add(new HealthCheckRegistration("redis", sp => new RedisHealthCheck(options), failureStatus, tags, timeout));
    }
}
