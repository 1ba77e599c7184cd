using Microsoft.Extensions.Logging;

namespace Monitor.Logging;

/// <summary>
/// Logging set-up used before the host is built.
/// </summary>
internal static class LoggingExtensions
{
    /// <summary>
    /// Creates the console logger factory used until the host's own logging is available.
    /// </summary>
    public static ILoggerFactory CreateBootstrapLoggerFactory() =>
        LoggerFactory.Create(logging => logging.AddSimpleConsole(options =>
        {
            // Each entry is one line, prefixed with a local time such as "14:05:09 ". The trailing
            // space separates it from the message.
            options.SingleLine = true;
            options.TimestampFormat = "HH:mm:ss ";
        }));
}
