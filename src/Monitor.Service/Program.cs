/*
 * Runs the monitor as a Windows service. It attaches process-wide exception handlers first, then
 * builds a generic host whose configuration stacks the appsettings files, the device-twin file and
 * an in-memory twin logging override. It registers console and IoT Hub log forwarding, the
 * platform services and log retention. The handlers share runtimeLoggerFactory with the startup
 * code and fall back to the bootstrap factory until the host is built, so failures during
 * configuration are still logged. twinConfigProvider is assigned in ConfigureAppConfiguration and
 * read in ConfigureServices, so it relies on the host invoking those callbacks in that order.
 */
using System.Diagnostics;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;

using Monitor;
using Monitor.Configuration;
using Monitor.Logging;
using Monitor.Telemetry;
using Monitor.Windows;

// Set working directory so that relative paths resolve correctly
Directory.SetCurrentDirectory(AppContext.BaseDirectory);

// Bootstrap logger (before config is loaded)
using ILoggerFactory bootstrapLoggerFactory = LoggingExtensions.CreateBootstrapLoggerFactory();

// Runtime-capable logger for forwarding unhandled errors to IoT Hub
// Set as soon as host is built
ILoggerFactory? runtimeLoggerFactory = null;

// Terminating exceptions are logged at Critical, and the runtime factory is then disposed, taking
// its providers such as the IoT Hub forwarder with it, before the process goes down.
AppDomain.CurrentDomain.UnhandledException += (_, e) =>
{
    ILogger logger = (runtimeLoggerFactory ?? bootstrapLoggerFactory).CreateLogger<Program>();

    // A thrown object need not derive from Exception, so that case goes through its own message
    // template.
    if (e.ExceptionObject is Exception ex)
    {
        LogUnhandledException(logger, ex);
    }
    else
    {
        LogUnhandledExceptionObject(logger, e.ExceptionObject);
    }

    runtimeLoggerFactory?.Dispose();
};

TaskScheduler.UnobservedTaskException += (_, e) =>
{
    ILogger logger = (runtimeLoggerFactory ?? bootstrapLoggerFactory).CreateLogger<Program>();

    // Marking the exception observed keeps a runtime configured to escalate unobserved task
    // exceptions from ending the process, so it is only logged, at Error.
    e.SetObserved();
    LogUnobservedTaskException(logger, e.Exception);
};

// Stays null until ConfigureAppConfiguration runs, and ConfigureServices throws if it is still
// null at that point.
DeviceTwinConfigurationProvider? twinConfigProvider = null;

IHost host = Host.CreateDefaultBuilder(args)
    .UseWindowsService(options =>
    {
        options.ServiceName = "ProactiveSkyMonitor";
    })
    .ConfigureAppConfiguration((context, config) =>
    {
        // ConfigureAppConfiguration runs before ConfigureLogging and ConfigureServices.
        //
        // Configuration chain (in override order):
        //   1. appsettings.json          — base defaults
        //   2. appsettings.Development.json — local dev overrides (Development env only)
        //   3. twin-config.json          — IoT Hub desired-properties from previous cycle
        //   4. TwinLoggingOverrideConfigurationSource — in-memory layer applied last
        string baseDirectory = AppContext.BaseDirectory;

        // The file is optional, so a missing appsettings.json gives an empty base layer instead of
        // a startup failure, and reloadOnChange lets edits apply without a restart.
        config.AddJsonFile(Path.Join(baseDirectory, "appsettings.json"), optional: true, reloadOnChange: true);

        if (context.HostingEnvironment.IsDevelopment())
        {
            config.AddJsonFile(Path.Join(baseDirectory, "appsettings.Development.json"), optional: true, reloadOnChange: true);
        }

        string dataDirectory = Path.Join(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DalvoTra Technologies", "monitor", "data");

        // Creates the data folder if it is absent, so the folder for twin-config.json exists
        // before the path is handed to the twin provider.
        Directory.CreateDirectory(dataDirectory);
        string twinConfigPath = Path.Join(dataDirectory, "twin-config.json");
        // The returned instance is kept so that ConfigureServices can register this same provider
        // as a singleton.
        twinConfigProvider = config.AddDeviceTwin(twinConfigPath, bootstrapLoggerFactory, "DeviceTwin");

        // Apply the twin logging override on top — after twin-config.json.
        config.Add(new TwinLoggingOverrideConfigurationSource());
    })
    .AddMonitorLogging()
    .ConfigureLogging((context, logging) =>
    {
        logging.SetMinimumLevel(LogLevel.Information);
        // Framework and Azure SDK categories are raised to Warning, while the app's own categories
        // log from Information.
        logging.AddFilter("Microsoft", LogLevel.Warning);
        logging.AddFilter("Azure", LogLevel.Warning);

        logging.AddSimpleConsole(options =>
        {
            options.SingleLine = true;
            options.TimestampFormat = "HH:mm:ss ";
        });

        logging.Services
            .AddOptions<IotHubLogForwarderOptions>()
            .BindConfiguration("DeviceTwin:Logging:IotHub");

        // As a registered ILoggerProvider, the forwarder receives output from every logger the
        // host factory creates, using the options bound just above.
        logging.Services.AddSingleton<ILoggerProvider, IotHubLogForwarderProvider>();
    })
    .ConfigureServices((context, services) =>
    {
        // Hosted services get up to 30 seconds to stop during shutdown.
        services.Configure<HostOptions>(options =>
        {
            options.ShutdownTimeout = TimeSpan.FromSeconds(30);
        });
        services.AddSingleton(twinConfigProvider
            ?? throw new InvalidOperationException("DeviceTwin configuration provider was not registered during ConfigureAppConfiguration."));
        // The interface resolves through the concrete registration, so both types share one
        // provider instance.
        services.AddSingleton<IDeviceTwinConfigurationProvider>(sp =>
            sp.GetRequiredService<DeviceTwinConfigurationProvider>());
        services.AddMonitorPlatform(context.Configuration);
        // This runs after the default log directory set by AddMonitorLogging, so a LogDirectory
        // key in this section overrides it, and keys the section lacks keep their defaults.
        services.Configure<LogRetentionOptions>(
            context.Configuration.GetSection("DeviceTwin:LogRetention"));
        services.AddHostedService<LogRetentionService>();
    })
    .Build();

// Runtime-capable logger factory for forwarding unhandled errors
runtimeLoggerFactory = host.Services.GetRequiredService<ILoggerFactory>();

ILogger logger = host.Services.GetRequiredService<ILogger<Program>>();

string appSettingsPath = Path.Join(AppContext.BaseDirectory, "appsettings.json");
// This is a Debug message, so it only shows when configuration lowers the level below the
// Information minimum set above.
LogConfigPath(logger, appSettingsPath);
ServiceStarted(logger);


IOptions<BloomFilterOptions> bloomFilterOptions = host.Services.GetRequiredService<IOptions<BloomFilterOptions>>();
LogAgentVersion(logger, AgentIdentity.Version);
string bloomFilterFileName = GetBloomFilterFileName(bloomFilterOptions.Value.BloomFilterUrl);
if (logger.IsEnabled(LogLevel.Information))
{
    LogBloomFilterFile(logger, bloomFilterFileName);
}

// Blocks until the service is stopped, and the global handlers stay attached for the whole run.
await host.RunAsync();

internal partial class Program
{
    [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Config: '{Path}'")]
    private static partial void LogConfigPath(ILogger logger, string path);

    [LoggerMessage(EventId = 2, Level = LogLevel.Critical, Message = "Unhandled exception in service.")]
    private static partial void LogUnhandledException(ILogger logger, Exception exception);

    [LoggerMessage(EventId = 3, Level = LogLevel.Critical, Message = "Unhandled exception in service. ExceptionObject: {ExceptionObject}")]
    private static partial void LogUnhandledExceptionObject(ILogger logger, object exceptionObject);

    [LoggerMessage(EventId = 4, Level = LogLevel.Error, Message = "Unobserved task exception.")]
    private static partial void LogUnobservedTaskException(ILogger logger, Exception exception);

    [LoggerMessage(EventId = 6, Level = LogLevel.Information, Message = "ProActive Monitor service started.")]
    internal static partial void ServiceStarted(ILogger logger);

    [LoggerMessage(EventId = 7, Level = LogLevel.Information, Message = "Agent version: {Version}")]
    private static partial void LogAgentVersion(ILogger logger, string version);

    [LoggerMessage(EventId = 8, Level = LogLevel.Information, Message = "Bloom filter: {BloomFilterFile}")]
    private static partial void LogBloomFilterFile(ILogger logger, string bloomFilterFile);

    private static string GetBloomFilterFileName(string bloomFilterUrl)
    {
        if (string.IsNullOrWhiteSpace(bloomFilterUrl))
        {
            return "(not configured)";
        }

        if (!Uri.TryCreate(bloomFilterUrl, UriKind.Absolute, out Uri? uri))
        {
            return "(not configured)";
        }

        return Path.GetFileName(uri.AbsolutePath);
    }
}
