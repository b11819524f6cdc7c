/*
 * Declares a contract for sending to a named queue either an arbitrary object or a ready string.
 */
using System.Threading;
using System.Threading.Tasks;
namespace Melnoren.Messages.Redis.Handlers.Abstractions;
public interface IRedisProducerHandler
{
    Task SendAsync(string queue, object value, CancellationToken token = default);
    Task SendAsync(string queue, string message, CancellationToken token = default);
}
