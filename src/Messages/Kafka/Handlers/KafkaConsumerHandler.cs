using Melnoren.Messages.Kafka.Attributes;
using Melnoren.Messages.Kafka.Options;
using Confluent.Kafka;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Melnoren.Messages.Kafka.Handlers;

/// <summary>
/// Owns one Kafka client for one topic and group pair. It fans each message out to all consumers
/// bound to that pair.
/// </summary>
internal class KafkaConsumerHandler
{
    private readonly KafkaConsumerAttribute _attribute;
    private readonly IEnumerable<MelnorenConsumer> _consumers;
    private readonly IConsumer<Null, string> _client;
    private readonly ILogger<KafkaConsumerHandler> _logger;

    internal KafkaConsumerHandler
    (
        IServiceProvider provider,
        KafkaOptions options, 
        KafkaConsumerAttribute attribute, 
        IEnumerable<MelnorenConsumer> consumers
    )
    {
        _attribute = attribute;
        _consumers = consumers;
        var config = options.GetConsumerConfig(_attribute.Group);
        _client = new ConsumerBuilder<Null, string>(config).Build();
        _logger = provider.GetRequiredService<ILogger<KafkaConsumerHandler>>();
    }

    internal async Task Start(CancellationToken token)
    {
        // The loop's own task is awaited, so Start ends only when the loop has ended.
        await await Task.Factory.StartNew(async () =>
        {
            _client.Subscribe(_attribute.Topic);
            ConsumeResult<Null, string>? message = null;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Consume blocks until a message arrives or the token is cancelled.
                    message = _client.Consume(token);
                    if (message is not null)
                    {
                        var consumers = new List<Task>();

                        foreach (var consumer in _consumers)
                        {
                            // All consumers receive the same message value in parallel.
                            consumers.Add(consumer.ReceiveAsync(_attribute.Topic, message.Message.Value, token));
                        }

                        await Task.WhenAll(consumers);
                        // A commit happens only when every consumer succeeded.
                        _client.Commit(message);
                        message = null;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop continues, so one bad message does not stop
                    // the subscription. A failed message stays uncommitted and the client goes back
                    // to it, so it is read again.
                    _logger.LogError($"KafkaConsumerHandler consumer exception for " +
                                     $"{_attribute.Topic} with message {ex.Message} and trace {ex.StackTrace}");
                    if (message is not null) _client.Seek(message.TopicPartitionOffset);
                }
            }

            _client.Unsubscribe();
            // Closing the client once the loop has ended on cancellation leaves the group, so
            // partitions can be reassigned to other members; then the client is released.
            _client.Close();
            _client.Dispose();
        }, token);
    }
}
