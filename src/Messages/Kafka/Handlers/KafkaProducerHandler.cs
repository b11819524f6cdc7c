/*
 * Publishes string or object messages to Kafka topics through one producer client, which is built
 * from KafkaOptions and held until disposal. Messages are sent with no key.
 */
using Melnoren.Messages.Kafka.Handlers.Abstractions;
using Melnoren.Messages.Kafka.Options;
using Confluent.Kafka;
using Newtonsoft.Json;

namespace Melnoren.Messages.Kafka.Handlers;

internal class KafkaProducerHandler : IKafkaProducerHandler, IDisposable
{
    private readonly IProducer<Null, string> _client;

    public KafkaProducerHandler(KafkaOptions options)
    {
        var config = options.GetProducerConfig();
        _client = new ProducerBuilder<Null, string>(config).Build();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing && _client is not null)
        {
            _client.Dispose();
        }
    }
    
    /// <summary>
    /// The finalizer passes false, which leaves the client untouched, so only an explicit Dispose
    /// releases it.
    /// </summary>
    ~KafkaProducerHandler() => Dispose(false);

    /// <summary>
    /// ProduceAsync completes when the broker reports delivery, or throws when delivery fails.
    /// Flush then waits, until the token cancels, for any messages still queued in the client.
    /// </summary>
    public async Task SendAsync(string topic, string message, CancellationToken token = default)
    {
        await _client.ProduceAsync(topic, new Message<Null, string>() { Value = message }, token);
        _client.Flush(token);
    }
    
    public async Task SendAsync(string topic, object value, CancellationToken token = default)
    {
        // Uses default Json.NET settings, not the Melnoren serializer settings used for logs.
        await SendAsync(topic, JsonConvert.SerializeObject(value), token);
    }
}
