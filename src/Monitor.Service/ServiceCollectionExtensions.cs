using System.Threading.Channels;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using Monitor.Abstraction;
using Monitor.Abstraction.Providers;
using Monitor.Abstraction.Queue;
using Monitor.Configuration;
using Monitor.Logging;
using Monitor.Pipeline;
using Monitor.Queue;
using Monitor.Services;
using Monitor.Telemetry;
using Monitor.Windows;
using Monitor.Workers;

namespace Monitor;

/// <summary>
/// Extension methods for registering Monitor application services
/// (structured upload queue, alert queue, metrics, options) in DI.
/// </summary>
internal static class ServiceCollectionExtensions
{
    /// <summary>
    /// Together these give the same ProgramData folder that Program.cs uses for twin-config.json,
    /// so the alert queue and the twin cache share one directory.
    /// </summary>
    private const string VendorFolder = "DalvoTra Technologies";
    private const string AppFolder = "monitor";
    private const string DataFolder = "data";

    /// <summary>
    /// Registers common Monitor platform services (options, queues, metrics, provisioning,
    /// bloom-filter prefilter, file monitoring and telemetry workers) in DI, together with
    /// the Windows-specific watchers and scanners.
    /// </summary>
    public static IServiceCollection AddMonitorPlatform(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // ── Metrics ──
        services.AddMetrics();
        services.AddSingleton<ScannerMetrics>();
        // Consumers read time through TimeProvider; this registers the real system clock.
        services.AddSingleton(TimeProvider.System);

        // ── Options ──
        services.AddOptions<ScanningOptions>()
            .BindConfiguration("Scanning")
            .ValidateOnStart();

        services.AddOptions<IoTHubOptions>()
            .BindConfiguration("IoTHub")
            .ValidateOnStart();

        // No ValidateOnStart here, so BloomFilterUrl may be empty or invalid. Program.cs reports
        // that as "(not configured)".
        services.AddOptions<BloomFilterOptions>()
            .BindConfiguration("DeviceTwin");

        // ── HTTP ──
        services.AddHttpClient();

        services.AddSingleton<IPersistentQueueIngestBuffer, PersistentQueueIngestBuffer>();

        // ── Shared queues ──
        services.AddSingleton<ILogBatchChannel, InMemoryLogBatchChannel>();

        // When 2000 entries are queued, the oldest is discarded, so log writers never block. Only
        // one consumer may read.
        services.AddSingleton(Channel.CreateBounded<IotHubLogEntry>(
            new BoundedChannelOptions(2000)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false,
            }));

        // ── Core services ──
        services.AddSingleton<IDeviceClientHolder, DeviceClientHolder>();

        // IFileMonitorProvider: queue producer (FileMonitorWorker).
        services.AddSingleton<IFileMonitorProvider, FileMonitorProvider>();

        services.AddSingleton<DeviceProvisioner>();
        // This forwards to the concrete singleton. A separate AddSingleton<IDeviceProvisioner,
        // DeviceProvisioner> would create a second instance.
        services.AddSingleton<IDeviceProvisioner>(sp =>
            sp.GetRequiredService<DeviceProvisioner>());

        // ── Shared hash prefilter ──
        services.AddSingleton<BloomHashPrefilter>();
        // The prefilter, its reporter and the hosted-service registration below must all resolve
        // the one BloomHashPrefilter instance, so its state is shared.
        services.AddSingleton<IHashPrefilter>(sp => sp.GetRequiredService<BloomHashPrefilter>());
        services.AddSingleton<IBloomFilterReporter>(sp => sp.GetRequiredService<BloomHashPrefilter>());

        // ── Config: pseudonym ID — single provider, shared by all pipeline stages ──
        services.AddSingleton<IPseudonymIdProvider, PseudonymIdProvider>();

        // ── Outbox drain state ──
        services.AddSingleton<IDetectionDrainSession, DetectionDrainSession>();

        // ── Support telemetry session ──
        services.AddSingleton<ISupportTelemetrySession, SupportTelemetrySession>();

        // ── Pipeline stages (stateless singletons) ──
        services.AddSingleton<FileScanStage>();

        // ── Hosted services ──
        services.AddHostedService<FileMonitorWorker>();
        services.AddHostedService<TelemetryWorker>();
        services.AddHostedService<LogBatchAssemblerWorker>();

        // ── Windows-specific watchers and scanners/processors ──
        services.AddMonitorWindows(configuration);

        // Register BloomHashPrefilter as a hosted service too.
        services.AddHostedService(sp => sp.GetRequiredService<BloomHashPrefilter>());

        // ── Alert queue (persistent) ──
        services.AddSingleton<IAlertQueue>(sp =>
        {
            // This runs when IAlertQueue is first resolved. IAlertQueueEncryption must be
            // registered by then, not before this method.
            IAlertQueueEncryption encryption = sp.GetRequiredService<IAlertQueueEncryption>();
            ScannerMetrics metrics = sp.GetRequiredService<ScannerMetrics>();
            string dataDir = GetAlertQueueDirectory();
            return new PersistentAlertQueue(dataDir, encryption, metrics, 10000, null);
        });

        return services;
    }

    /// <summary>
    /// When no override is given, this is the shared ProgramData data folder.
    /// </summary>
    private static string GetAlertQueueDirectory(string? dataDirectoryOverride = null)
    {
        return dataDirectoryOverride ?? Path.Join(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            VendorFolder, AppFolder, DataFolder);
    }
}
