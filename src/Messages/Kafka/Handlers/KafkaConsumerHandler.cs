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
        if (token != default)
        {
            // Closing the client on cancellation leaves the group, so partitions can be reassigned
            // to other members.
            token.Register(() =>
            {
                _client.Close();
            });
        }
        
        await Task.Factory.StartNew(async () =>
        {
            _client.Subscribe(_attribute.Topic);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Consume blocks until a message arrives or the token is cancelled.
                    var message = _client.Consume(token);
                    if (message is not null)
                    {
                        var consumers = new List<Task>();

                        foreach (var consumer in _consumers)
                        {
                            // All consumers receive the same message value in parallel.
                            consumers.Add(consumer.ReceiveAsync(_attribute.Topic, message.Message.Value, token));
                        }

                        await Task.WhenAll(consumers);
                        // A commit happens only when every consumer succeeded. A failed message
                        // stays uncommitted and is read again only when the group resumes from its
                        // committed offset.
                        _client.Commit(message);
                    }
                }
                catch (Exception cEx)
                {
                    // Errors are logged and the loop continues, so one bad message does not stop
                    // the subscription.
                    _logger.LogError($"KafkaConsumerHandler consumer exception for " +
                                     $"{_attribute.Topic} with message {cEx.Message} and trace {cEx.StackTrace}");
                }
            }

            _client.Unsubscribe();
        }, token);
    }
}
