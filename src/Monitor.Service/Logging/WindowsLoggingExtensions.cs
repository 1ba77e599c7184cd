using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Serilog.Extensions.Logging;

namespace Monitor.Logging;

/// <summary>
/// File logging for the service host.
/// </summary>
internal static class WindowsLoggingExtensions
{
    /// <summary>
    /// Writes the service's log to daily <c>monitor-&lt;date&gt;.log</c> files in the monitor log folder,
    /// filtered by the same logging rules as the console.
    /// </summary>
    public static IHostBuilder UseMonitorWindowsLogging(this IHostBuilder builder) =>
        builder.ConfigureLogging(logging =>
        {
            // Trace only opens the file sink to every level. The filter rule AddFile registers for
            // it is removed below, and First throws if that rule is missing.
            logging.AddFile(Path.Join(HostBuilderExtensions.GetMonitorLogDirectory(), "monitor-{Date}.log"), LogLevel.Trace);

            // AddFile lets every level through to the file; drop that rule so the configured levels apply.
            logging.Services.Configure<LoggerFilterOptions>(options => options.Rules.Remove(
                options.Rules.First(rule => rule.ProviderName == typeof(SerilogLoggerProvider).FullName)));
        });
}
