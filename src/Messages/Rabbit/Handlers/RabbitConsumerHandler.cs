/*
 * Consumes one RabbitMQ queue named by a RabbitConsumerAttribute and fans each delivery out to a
 * fixed set of consumers. The constructor opens the connection. Start opens a channel, attaches an
 * async consumer and begins consuming, then returns while deliveries keep arriving through the
 * Received event until the token closes the channel.
 */
using Melnoren.Messages.Rabbit.Attributes;
using Melnoren.Messages.Rabbit.Options;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Text;

namespace Melnoren.Messages.Rabbit.Handlers;

internal class RabbitConsumerHandler
{
    private readonly IConnection _connection;
    private readonly RabbitConsumerAttribute _attribute;
    private readonly IEnumerable<MelnorenConsumer> _consumers;

    internal RabbitConsumerHandler(RabbitOptions options, RabbitConsumerAttribute attribute, IEnumerable<MelnorenConsumer> consumers)
    {
        _attribute = attribute;
        _consumers = consumers;
        _connection = options.GetConnectionFactory().CreateConnection();
    }

    internal async Task Start(CancellationToken token)
    {
        await Task.CompletedTask;

        var channel = _connection.CreateModel();

        // A default token can never be cancelled, so no close callback is registered for it.
        if (token != default)
        {
            token.Register(() => channel.Close());
        }        

        var consumer = new AsyncEventingBasicConsumer(channel);

        consumer.Received += async (sender, args) =>
        {
            var body = args.Body.ToArray();

            var message = Encoding.UTF8.GetString(body);

            var tasks = new List<Task>();

            foreach (var item in _consumers)
            {
                tasks.Add(item.ReceiveAsync(_attribute.Queue, message, token));
            }

            await Task.WhenAll(tasks);
        };

        // With autoAck true the broker counts a message as handled once it is delivered, so a
        // consumer that throws does not bring it back.
        channel.BasicConsume(queue: _attribute.Queue, autoAck: true, consumer: consumer);
    }
}
