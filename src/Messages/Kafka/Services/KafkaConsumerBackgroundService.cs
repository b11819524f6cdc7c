/*
 * Starts one Kafka consumer loop for each distinct topic and group found on classes in the entry
 * assembly. GetMaps groups the consumer classes by their KafkaConsumerAttribute. ExecuteAsync
 * resolves one instance of each class, builds a KafkaConsumerHandler per topic and group, and
 * starts every handler with the host's stopping token. It completes only when all loops have
 * ended.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Melnoren.Messages.Kafka.Attributes;
using Melnoren.Messages.Kafka.Handlers;
using Melnoren.Messages.Kafka.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Melnoren.Messages.Kafka.Services;

internal class KafkaConsumerBackgroundService : BackgroundService
{
    private readonly IServiceProvider _provider;
    private readonly KafkaOptions _options;
    private readonly ConcurrentDictionary<KafkaConsumerAttribute, KafkaConsumerHandler> _handlers;

    public KafkaConsumerBackgroundService(IServiceProvider provider)
    {
        _handlers = new();
        _provider = provider;
        _options = provider.GetRequiredService<KafkaOptions>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var maps = GetMaps();
        var tasks = new List<Task>();

        foreach (var (attribute, types) in maps)
        {
            var consumers = new List<MelnorenConsumer>();

            foreach (var type in types)
            {
                // Types that do not resolve to MelnorenConsumer are skipped. If none resolve, the
                // handler still consumes and commits messages with nothing run.
                if (_provider.GetServiceOrCreateInstance(type) is not MelnorenConsumer consumer) continue;
                // Each instance is created once here and shared by its handler for every message
                // it consumes.
                consumers.Add(consumer);
            }

            // The handler takes only its logger from the scope, so the scope is released once it is
            // built.
            using var scope = _provider.CreateScope();
            var handler = new KafkaConsumerHandler(scope.ServiceProvider, _options, attribute, consumers);
            // GetOrAdd returns any handler already stored for an equal attribute. Keys from
            // GetMaps are already distinct, so here each new handler is added.
            var running = _handlers.GetOrAdd(attribute, handler);
            tasks.Add(running.Start(stoppingToken));
        }

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Only the entry assembly is scanned, and when there is none the map is empty and nothing is
    /// consumed. A class with two attributes is listed under both. Classes sharing a topic and
    /// group share one list, so one handler feeds all of them each message.
    /// </summary>
    private static ConcurrentDictionary<KafkaConsumerAttribute, List<Type>> GetMaps()
    {
        var assembly = Assembly.GetEntryAssembly();
        var dictionary = new ConcurrentDictionary<KafkaConsumerAttribute, List<Type>>();

        if (assembly == null) return dictionary;
        
        var instances = assembly.DefinedTypes
            .Where(x => x.IsBasedOn(typeof(MelnorenConsumer<>)))
            .Where(x => x.HasAttribute<KafkaConsumerAttribute>())
            .ToList();

        foreach (var instance in instances)
        {
            var attributes = instance.GetCustomAttributes<KafkaConsumerAttribute>();
            foreach (var attribute in attributes)
            {
                var list = dictionary.GetOrAdd(attribute, new List<Type>());
                list.Add(instance);
            }
        }

        return dictionary;
    }
}
