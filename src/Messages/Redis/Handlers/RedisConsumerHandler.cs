/*
 * Consumes one Redis queue made of a list and a pub/sub channel with the same name, as
 * RedisProducerHandler writes them. Start subscribes to the channel and, on each notification,
 * pops one item from the head of the list and hands it to all consumers at once. Once subscribed,
 * Start returns and messages keep arriving through the subscription callback.
 */
using Melnoren.Messages.Redis.Attributes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Melnoren.Messages.Redis.Handlers;

internal class RedisConsumerHandler
{
    private readonly AsyncLazy<IConnectionMultiplexer> _connection;
    private readonly RedisConsumerAttribute _attribute;
    private readonly IEnumerable<MelnorenConsumer> _consumers;
    private readonly ILogger<RedisConsumerHandler> _logger;

    internal RedisConsumerHandler(IServiceProvider provider, RedisConsumerAttribute attribute, IEnumerable<MelnorenConsumer> consumers)
    {
        _connection = provider.GetRequiredService<AsyncLazy<IConnectionMultiplexer>>();
        _logger = provider.GetRequiredService<ILogger<RedisConsumerHandler>>();
        _attribute = attribute;
        _consumers = consumers;
    }

    internal async Task Start(CancellationToken token)
    {
        // A failed connection or subscription is tried again every few seconds until it holds or
        // the service stops.
        while (true)
        {
            try
            {
                var connection = await _connection;

                var database = connection.GetDatabase();

                var subscriber = connection.GetSubscriber();

                var channel = await subscriber.SubscribeAsync((RedisChannel)_attribute.Queue);

                // The notification payload is ignored and serves only as a signal. Example: the
                // producer right-pushes a, then b, publishing twice; the two callbacks left-pop a,
                // then b, so the order is first in, first out. If the item has already been popped
                // elsewhere, HasValue is false and nothing is delivered.
                channel.OnMessage(async value =>
                {
                    var message = await database.ListLeftPopAsync(_attribute.Queue);

                    if (message.HasValue)
                    {
                        var tasks = new List<Task>();

                        foreach (var consumer in _consumers)
                        {
                            tasks.Add(consumer.ReceiveAsync(_attribute.Queue, message!, token));
                        }

                        await Task.WhenAll(tasks);
                    }
                });

                return;
            }
            catch (Exception ex)
            {
                _logger.LogError($"RedisConsumerHandler consumer exception for {_attribute.Queue} with message {ex.Message} and trace {ex.StackTrace}");
                // The delay sits inside the catch, so cancelling the token during it throws out of
                // the loop and ends Start instead of retrying.
                await Task.Delay(TimeSpan.FromSeconds(5), token);
            }
        }
    }
}
