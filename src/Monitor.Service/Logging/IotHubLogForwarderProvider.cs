using System.Threading.Channels;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Monitor.Logging;

/// <summary>
/// Logger provider that turns each entry at or above <see cref="IotHubLogForwarderOptions.MinimumLevel"/>
/// into an <see cref="IotHubLogEntry"/> on the shared bounded channel. Never blocks the caller:
/// the channel drops its oldest entry when full.
/// </summary>
internal sealed class IotHubLogForwarderProvider(
    Channel<IotHubLogEntry> channel,
    IOptionsMonitor<IotHubLogForwarderOptions> options) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new ForwardingLogger(categoryName, channel.Writer, options);

    public void Dispose() { }

    private sealed class ForwardingLogger(
        string category,
        ChannelWriter<IotHubLogEntry> writer,
        IOptionsMonitor<IotHubLogForwarderOptions> options) : ILogger
    {
        /// <summary>
        /// Scopes are not captured, so forwarded entries carry no scope data.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// The level is re-read on every call, so a changed MinimumLevel takes effect without
        /// recreating loggers. None is excluded explicitly because it sorts above every real level.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && logLevel >= options.CurrentValue.MinimumLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The message is formatted on the caller's thread. TryWrite does not wait, and its
            // result is ignored.
            writer.TryWrite(new IotHubLogEntry(DateTimeOffset.UtcNow, logLevel.ToString(), category, formatter(state, exception)));
        }
    }
}
