/*
 * At startup, finds each consumer class in the entry assembly that carries
 * RabbitConsumerAttribute, groups the classes by attribute and starts one RabbitConsumerHandler
 * per group. Each group gets its own connection, and every consumer in it receives every message
 * from that group's queue. ExecuteAsync finishes once all handlers have started consuming.
 * Delivery then goes on through RabbitMQ callbacks until the stopping token closes the channels.
 */
using Melnoren.Messages.Rabbit.Attributes;
using Melnoren.Messages.Rabbit.Handlers;
using Melnoren.Messages.Rabbit.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Reflection;

namespace Melnoren.Messages.Rabbit.Services;

internal class RabbitConsumerBackgroundService : BackgroundService
{
    private readonly IServiceProvider _provider;
    private readonly RabbitOptions _options;
    /// <summary>
    /// Keeps one handler per attribute, so the handlers and their open connections stay referenced
    /// after ExecuteAsync returns.
    /// </summary>
    private readonly ConcurrentDictionary<RabbitConsumerAttribute, RabbitConsumerHandler> _runtimes;

    public RabbitConsumerBackgroundService(IServiceProvider provider)
    {
        _runtimes = new ConcurrentDictionary<RabbitConsumerAttribute, RabbitConsumerHandler>();
        _provider = provider;
        // Resolving RabbitOptions here means the service only works where AddMelnorenMessageRabbit
        // has registered the options, which happens only for a configured section.
        _options = provider.GetRequiredService<RabbitOptions>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var maps = GetMaps();

        var handlers = new List<Task>();

        foreach ((var attribute, var consumers) in maps)
        {
            var messageConsumers = new List<MelnorenConsumer>();

            foreach (var item in consumers)
            {
                // A type that resolves to something other than MelnorenConsumer is dropped
                // quietly, which can leave a queue with no consumers.
                if (ActivatorUtilities.GetServiceOrCreateInstance(_provider, item) is not MelnorenConsumer consumer) continue;

                messageConsumers.Add(consumer);
            }

            // Building the handler opens a RabbitMQ connection at this point, one per attribute
            // group.
            var runtime = new RabbitConsumerHandler(_options, attribute, messageConsumers);

            var handler = _runtimes.GetOrAdd(attribute, runtime);

            handlers.Add(handler.Start(stoppingToken));
        }

        await Task.WhenAll(handlers);
    }

    private static ConcurrentDictionary<RabbitConsumerAttribute, List<Type>> GetMaps()
    {
        var assembly = Assembly.GetEntryAssembly();

        var maps = new ConcurrentDictionary<RabbitConsumerAttribute, List<Type>>();

        if (assembly is not null)
        {
            var consumers = assembly.DefinedTypes
            .Where(x => x.IsBasedOn(typeof(MelnorenConsumer<>)) && x.HasAttribute<RabbitConsumerAttribute>())
            .ToList();

            foreach (var consumer in consumers)
            {
                foreach (var attribute in consumer.GetCustomAttributes<RabbitConsumerAttribute>())
                {
                    // A class with several attributes joins several groups, and attributes that
                    // compare equal share one list. A new List is allocated on every call and
                    // dropped when the key already exists.
                    maps.GetOrAdd(attribute, new List<Type>()).Add(consumer);
                }
            }
        }
        return maps;
    }
}
