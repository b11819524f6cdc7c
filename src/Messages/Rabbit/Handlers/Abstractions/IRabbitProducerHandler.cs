/*
 * Contract for publishing to a RabbitMQ exchange with a routing key, given a ready string or any
 * object value.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melnoren.Messages.Rabbit.Handlers.Abstractions
{
    public interface IRabbitProducerHandler
    {
        Task SendAsync(string exchange, string routing, string message, CancellationToken token = default);
        Task SendAsync(string exchange, string routing, object value, CancellationToken token = default);
    }
}
