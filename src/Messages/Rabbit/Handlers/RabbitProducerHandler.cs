/*
 * Publishes string or JSON-serialized messages to a RabbitMQ exchange over one connection and one
 * channel, both opened in the constructor and held for the handler's lifetime. Only an explicit
 * Dispose closes them; the finalizer path releases nothing.
 */
using Melnoren.Messages.Rabbit.Handlers.Abstractions;
using Melnoren.Messages.Rabbit.Options;
using Newtonsoft.Json;
using RabbitMQ.Client;
using System.Text;

namespace Melnoren.Messages.Rabbit.Handlers;

internal class RabbitProducerHandler : IRabbitProducerHandler, IDisposable
{
    private readonly IConnection _connection;
    private readonly IModel _channel;

    public RabbitProducerHandler(RabbitOptions options)
    {
        _connection = options.GetConnectionFactory().CreateConnection();

        _channel = _connection.CreateModel();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _connection?.Dispose();
            _channel?.Dispose();
        }
    }

    ~RabbitProducerHandler()
    {
        Dispose(false);
    }

    public async Task SendAsync(string exchange, string routing, string message, CancellationToken token = default)
    {
        await Task.CompletedTask;

        var body = Encoding.UTF8.GetBytes(message);

        // Publishing runs synchronously on the held channel, so the returned task is already
        // complete when the method returns.
        this._channel.BasicPublish(exchange, routing, body: body);
    }

    public async Task SendAsync(string exchange, string routing, object value, CancellationToken token = default)
    {
        // A string passed as object goes through the serializer, so hello is sent as the JSON
        // literal "hello" with its quotes.
        await SendAsync(exchange, routing, JsonConvert.SerializeObject(value), token);
    }
}
