/*
 * Sends one value to every broker destination declared by attributes on the concrete producer
 * class. SendAsync tries Rabbit, then Kafka, then Redis, one after another. Each step reads its
 * attributes from GetType(), so the attributes must sit on the subclass, and a step with none does
 * nothing. If a step throws, the later steps are skipped. The value is still logged before the
 * exception propagates, as raw text for strings and as JSON otherwise, together with the elapsed
 * time.
 */
using System.Diagnostics;
using System.Reflection;
using Melnoren.Messages.Kafka.Attributes;
using Melnoren.Messages.Kafka.Handlers;
using Melnoren.Messages.Rabbit.Attributes;
using Melnoren.Messages.Rabbit.Handlers;
using Melnoren.Messages.Redis.Attributes;
using Melnoren.Messages.Redis.Handlers;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Melnoren.Messages;

public abstract class MelnorenProducer<T> where T : class
{
    private readonly ILogger<MelnorenProducer<T>> _logger;
    private readonly IServiceProvider _provider;
    /// <summary>
    /// One source is built per producer, and its token is handed to every send.
    /// </summary>
    private readonly CancellationTokenSource _source;

    protected MelnorenProducer(IServiceProvider provider, ILogger<MelnorenProducer<T>> logger)
    {
        _provider = provider;
        _logger = logger;
        _source = new CancellationTokenSource();
    }

    public async Task SendAsync(T element)
    {
        var sw = new Stopwatch();
        sw.Start();

        try
        {
            await TrySendRabbitAsync(element, _source.Token);
            await TrySendKafkaAsync(element, _source.Token);
            await TrySendRedisAsync(element, _source.Token);
        }
        finally
        {
            sw.Stop();
            var text = element is string value ? value : JsonConvert.SerializeObject(element);
            await _logger.LogProducerMessage(text, sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Sends the elements one at a time and in order; an exception stops the loop and leaves the
    /// later elements unsent.
    /// </summary>
    public async Task SendAsync(IEnumerable<T> elements)
    {
        foreach (var element in elements)
        {
            await SendAsync(element);
        }
    }

    private async Task TrySendRabbitAsync(T value, CancellationToken token = default)
    {
        var attrs = GetType().GetCustomAttributes<RabbitProducerAttribute>();
        if (attrs.Any())
        {
            // A handler is created per send and disposed afterwards, and only when at least one
            // attribute is present. It is made outside the container, which would otherwise keep
            // every one until shutdown.
            using var handler = ActivatorUtilities.CreateInstance<RabbitProducerHandler>(_provider);
            foreach (var attr in attrs)
            {
                await handler.SendAsync(attr.Exchange, attr.Routing, value, token);
            }
        }
    }

    private async Task TrySendKafkaAsync(T value, CancellationToken token = default)
    {
        // Each KafkaProducer attribute names one topic, so two attributes send the same value
        // twice.
        var attrs = GetType().GetCustomAttributes<KafkaProducerAttribute>();
        if (attrs.Any())
        {
            using var handler = ActivatorUtilities.CreateInstance<KafkaProducerHandler>(_provider);
            foreach (var attr in attrs)
            {
                await handler.SendAsync(attr.Topic, value, token);
            }
        }
    }

    private async Task TrySendRedisAsync(T value, CancellationToken token = default)
    {
        // Redis follows the same pattern: a fresh handler per call and one send per queue
        // attribute.
        var attrs = GetType().GetCustomAttributes<RedisProducerAttribute>();
        if (attrs.Any())
        {
            using var handler = ActivatorUtilities.CreateInstance<RedisProducerHandler>(_provider);
            foreach (var attr in attrs)
            {
                await handler.SendAsync(attr.Queue, value, token);
            }
        }
    }
}
