/*
 * The host's IDefaultLogger: loggers handed out while modules initialise, before logging is built.
 * They forward to the application's logger factory once the host has built it, and drop what is
 * logged before.
 */
using Alvezo.Shared.Modules.Ports;
using Microsoft.Extensions.Logging;

namespace Alvezo.Modules;

internal sealed class DefaultLogger : IDefaultLogger
{
    private ILoggerFactory? _factory;

    public void Initialize(ILoggerFactory factory) => _factory = factory;

    public ILogger<T> GetUninitializedFrameworkLogger<T>() => new DeferredLogger<T>(this);

    private sealed class DeferredLogger<T>(DefaultLogger owner) : ILogger<T>
    {
        private ILogger? _inner;

        private ILogger? Inner => _inner ??= owner._factory?.CreateLogger<T>();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => Inner?.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => Inner?.IsEnabled(logLevel) ?? false;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Inner?.Log(logLevel, eventId, state, exception, formatter);
    }
}
