/*
 * Contract for asynchronously writing one log entry; the formatter turns state and exception into
 * text, possibly null.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Melnoren.Logs.Providers.Abstractions
{
    public interface ILogFormatProvider
    {
        Task WriteAsync<TState>(string name, LogLevel level, TState state, Exception? exception, Func<TState, Exception?, string?> formatter);
    }
}
