/*
 * At startup, finds each consumer class in the entry assembly that carries RedisConsumerAttribute,
 * groups the classes by queue and starts one RedisConsumerHandler per queue. The attribute
 * compares by Queue, so two classes both marked with orders land in one group, and each of them
 * receives every message popped from that queue. ExecuteAsync completes once every handler has
 * subscribed. It ends with cancellation if the stopping token fires while a handler is waiting to
 * retry.
 */
using Melnoren.Messages.Redis.Attributes;
using Melnoren.Messages.Redis.Handlers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Collections.Concurrent;
using System.Reflection;

namespace Melnoren.Messages.Redis.Services;

internal class RedisConsumerBackgroundService : BackgroundService
{
    private readonly IServiceProvider _provider;
    /// <summary>
    /// Holds one handler per queue, so the handlers stay referenced after ExecuteAsync returns.
    /// </summary>
    private readonly ConcurrentDictionary<RedisConsumerAttribute, RedisConsumerHandler> _runtimes;

    public RedisConsumerBackgroundService(IServiceProvider provider)
    {
        _runtimes = new ConcurrentDictionary<RedisConsumerAttribute, RedisConsumerHandler>();
        _provider = provider;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var maps = GetMaps();

        var tasks = new List<Task>();

        foreach ((var attribute, var consumers) in maps)
        {
            var messageConsumers = new List<MelnorenConsumer>();

            foreach (var item in consumers)
            {
                // A type that resolves to something other than MelnorenConsumer is skipped without
                // notice.
                if (ActivatorUtilities.GetServiceOrCreateInstance(_provider, item) is not MelnorenConsumer consumer) continue;

                messageConsumers.Add(consumer);
            }

            // Unlike the Rabbit handler, this one opens no connection itself; it resolves the
            // AsyncLazy connection and a logger from the provider.
            var runtime = new RedisConsumerHandler(_provider, attribute, messageConsumers);

            var handler = _runtimes.GetOrAdd(attribute, runtime);

            tasks.Add(handler.Start(stoppingToken));
        }

        await Task.WhenAll(tasks);
    }

    private static ConcurrentDictionary<RedisConsumerAttribute, List<Type>> GetMaps()
    {
        var assembly = Assembly.GetEntryAssembly();

        var maps = new ConcurrentDictionary<RedisConsumerAttribute, List<Type>>();

        if (assembly is not null)
        {
            var consumers = assembly.DefinedTypes
            .Where(x => x.IsBasedOn(typeof(MelnorenConsumer<>)) && x.HasAttribute<RedisConsumerAttribute>())
            .ToList();

            foreach (var consumer in consumers)
            {
                foreach (var attribute in consumer.GetCustomAttributes<RedisConsumerAttribute>())
                {
                    maps.GetOrAdd(attribute, new List<Type>()).Add(consumer);
                }
            }
        }
        return maps;
    }
}
