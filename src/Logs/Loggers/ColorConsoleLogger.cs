/*
 * Console logging with a colour per level: the provider hands out one logger per category name,
 * compared case-insensitively, and each logger passes the entry to the shared ILogFormatProvider
 * to be written. All loggers in the process share one semaphore, so entries are written one at a
 * time and the console colour set for one entry is not changed by another in between. Every level
 * is reported enabled, and scopes are accepted but ignored.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Melnoren.Logs.Providers.Abstractions;
using Microsoft.Extensions.Logging;

namespace Melnoren.Logs.Loggers
{
    [UnsupportedOSPlatform("browser")]
    [ProviderAlias("ColorConsole")]
    internal sealed class ColorConsoleLoggerProvider : ILoggerProvider
    {
        private readonly ILogFormatProvider _provider;
        /// <summary>
        /// Because names are compared ignoring case, "App" and "app" get the same logger instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, ColorConsoleLogger> _loggers = new(StringComparer.OrdinalIgnoreCase);

        public ColorConsoleLoggerProvider(ILogFormatProvider provider)
        {
            _provider = provider;
        }

        public ILogger CreateLogger(string categoryName) =>
            _loggers.GetOrAdd(categoryName, name => new ColorConsoleLogger(_provider, name));

        public void Dispose()
        {
            // Only the cache is emptied; loggers already handed out keep their provider and keep
            // working.
            _loggers.Clear();
        }
    }


    internal sealed class ColorConsoleLogger : ILogger
    {
        private readonly ILogFormatProvider _provider;
        private readonly string _name;

        public ColorConsoleLogger(ILogFormatProvider provider, string name)
        {
            _provider = provider;
            _name = name;
        }

        IDisposable ILogger.BeginScope<TState>(TState state)
        {
            return new NoopDisposable();
        }

        public bool IsEnabled(LogLevel logLevel) => true;

        private static readonly SemaphoreSlim _console = new(1, 1);

        private static readonly Dictionary<LogLevel, ConsoleColor> _colors = new()
        {
            { LogLevel.Trace, ConsoleColor.White },
            { LogLevel.Debug, ConsoleColor.Blue },
            { LogLevel.Information, ConsoleColor.Green },
            { LogLevel.Warning, ConsoleColor.Yellow },
            { LogLevel.Critical, ConsoleColor.Red },
            { LogLevel.Error, ConsoleColor.DarkRed }
        };

        public async void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // The console colour is process-wide, so one write at a time sets and restores it. The
            // wait is synchronous, so the state is still formatted during the caller's log call.
            _console.Wait();
            try
            {
                var originalColor = Console.ForegroundColor;
                Console.ForegroundColor = _colors[logLevel];
                // The semaphore is held across the awaited write and released in finally, so the
                // next entry waits until this write completes even though the caller has already
                // returned.
                await _provider.WriteAsync(_name, logLevel, state, exception, formatter);
                Console.ForegroundColor = originalColor;
            }
            finally
            {
                _console.Release();
            }
        }

        private sealed class NoopDisposable : IDisposable
        {
            public void Dispose() { }
        }
    }
}
