/*
 * Sends messages to a Redis queue by appending them to a list and publishing a notification on the
 * channel with the same name, which RedisConsumerHandler listens on before popping the item.
 * Failures are logged and rethrown to the caller.
 */
using Melnoren.Messages.Redis.Handlers.Abstractions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using StackExchange.Redis;
using System;

namespace Melnoren.Messages.Redis.Handlers;

internal class RedisProducerHandler : IRedisProducerHandler, IDisposable
{
    private readonly AsyncLazy<IConnectionMultiplexer> _connection;
    private readonly ILogger<RedisProducerHandler> _logger;

    public RedisProducerHandler(AsyncLazy<IConnectionMultiplexer> connection, ILogger<RedisProducerHandler> logger)
    {
        _connection = connection;
        _logger = logger;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    ~RedisProducerHandler()
    {
        Dispose(false);
    }

    public async Task SendAsync(string queue, string message, CancellationToken token = default)
    {
        try
        {
            var connection = await _connection;

            var database = connection.GetDatabase();

            // The push comes before the publish, so a consumer woken by the notification finds the
            // item already in the list.
            await database.ListRightPushAsync(queue, message);

            var subscriber = connection.GetSubscriber();

            // Only the current time is published; consumers treat it as a wake-up and read the
            // message from the list.
            await subscriber.PublishAsync((RedisChannel)queue, DateTime.Now.ToString(MelnorenConstants.DATETIME_DEFAULT_FORMAT));
        }
        catch (Exception ex)
        {
            _logger.LogError("RedisProducerHandler send exception with message " + ex.Message + " and trace " + ex.StackTrace);
            throw;
        }
    }

    public async Task SendAsync(string queue, object value, CancellationToken token = default)
    {
        // Strings pass through unchanged instead of becoming a quoted JSON literal.
        if (value is string content)
        {
            await SendAsync(queue, content, token);
            return;
        }

        await SendAsync(queue, JsonConvert.SerializeObject(value), token);
    }
}
