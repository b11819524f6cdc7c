/*
 * Contract for publishing to a Kafka topic, given either a ready string message or any object
 * value.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melnoren.Messages.Kafka.Handlers.Abstractions
{
    public interface IKafkaProducerHandler
    {
        Task SendAsync(string topic, string message, CancellationToken token = default);
        Task SendAsync(string topic, object value, CancellationToken token = default);
    }
}
