using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using Monitor.Logging;
using Monitor.Windows;

namespace Monitor;

/// <summary>
/// Extension methods for <see cref="IHostBuilder"/> to wire up Monitor infrastructure.
/// </summary>
internal static class HostBuilderExtensions
{
    /// <summary>
    /// Adds Windows logging to the host builder and points log retention at the
    /// common application data log directory.
    /// </summary>
    public static IHostBuilder AddMonitorLogging(this IHostBuilder builder)
    {
        builder.UseMonitorWindowsLogging();

        builder.ConfigureServices((_, services) =>
        {
            // The path is resolved when services are configured. It is the machine-wide program
            // data folder, so it is the same whichever account runs the service.
            string logDirectory = GetMonitorLogDirectory();
            services.Configure<LogRetentionOptions>(o => o.LogDirectory = logDirectory);
        });

        return builder;
    }

    internal static string GetMonitorLogDirectory()
    {
        // Path.Join only builds the path and does not create the directory.
        return Path.Join(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DalvoTra Technologies", "monitor", "logs");
    }
}
