/*
 * Registers the Windows providers as singletons and binds ProcessFilterOptions to the
 * DeviceTwin:ProcessFilter section. Storage lookups go through StorageMetadataCache. Process
 * lookups go through ProcessStateCache, which is registered under its own type and again as
 * IProcessInfoProvider, so both resolve to the same instance. TimeProvider, ScannerMetrics and the
 * loggers must already be in the container, or resolution throws.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Monitor.Abstraction;
using Monitor.Abstraction.Pipeline;
using Monitor.Abstraction.Providers;
using Monitor.Abstraction.Queue;
using Monitor.Abstraction.Services;
using Monitor.Windows.Caching;
using Monitor.Windows.Configuration;
using Monitor.Windows.Credentials;
using Monitor.Windows.Etw;
using Monitor.Windows.Process;
using Monitor.Windows.Session;
using Monitor.Windows.Storage;

namespace Monitor.Windows;

/// <summary>
/// Registers the Windows side of the monitor in DI: the kernel trace, path, storage, process and session providers
/// that file scanning and detection mapping read, and the device-secret providers.
/// </summary>
internal static class WindowsServiceCollectionExtensions
{
    /// <summary>
    /// Lifetimes handed to StorageMetadataCache: 1 minute for removable volumes and 30 minutes for
    /// fixed ones.
    /// </summary>
    private static readonly TimeSpan RemovableStorageTtl = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan FixedStorageTtl = TimeSpan.FromMinutes(30);

    public static IServiceCollection AddMonitorWindows(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<ProcessFilterOptions>(configuration.GetSection("DeviceTwin:ProcessFilter"));

        // ── Paths and storage ──
        services.AddSingleton<IFilePathNormalizer, VolumePathResolver>();
        // The raw StorageDeviceInfoProvider is built by hand, not registered, so
        // IStorageDeviceInfoProvider always resolves to the cache.
        services.AddSingleton<IStorageDeviceInfoProvider>(sp => new StorageMetadataCache(
            new StorageDeviceInfoProvider(), sp.GetRequiredService<TimeProvider>(), RemovableStorageTtl, FixedStorageTtl));

        // ── Processes and users ──
        services.AddSingleton<IWindowsImagePathResolver, WindowsImagePathResolver>();
        services.AddSingleton<IProcessSidResolver, ProcessSidResolver>();
        services.AddSingleton<IProcessUserResolver, ProcessUserResolver>();
        // Registered only under its concrete type, so the ProcessStateCache below can wrap it.
        // Callers of IProcessInfoProvider get the cache.
        services.AddSingleton<ProcessInfoProvider>();
        services.AddSingleton(sp => new ProcessStateCache(
            sp.GetRequiredService<ProcessInfoProvider>(),
            sp.GetRequiredService<ScannerMetrics>(),
            sp.GetRequiredService<ILogger<ProcessStateCache>>()));
        // A forwarding registration: it returns the existing ProcessStateCache singleton instead
        // of building a second one.
        services.AddSingleton<IProcessInfoProvider>(sp => sp.GetRequiredService<ProcessStateCache>());

        // ── Sessions ──
        services.AddSingleton<IWtsNative, WtsNative>();
        services.AddSingleton<IActiveSessionProvider, ActiveSessionProvider>();

        // ── File activity ──
        services.AddSingleton<IFileOpenHandle, FileOpenHandle>();
        services.AddSingleton<ICopyCorrelationCache, CopyCorrelationCache>();
        services.AddSingleton<IKernelTrace, KrabsKernelTrace>();
        services.AddSingleton<ProcessEventHandler>();
        services.AddSingleton<ITraceRunner, KernelTraceRunner>();

        // ── Device secrets ──
        services.AddSingleton<IProvisioningKeyProvider, WindowsProvisioningKeyProvider>();
        services.AddSingleton<IDeviceCredentialStoreProvider, WindowsDeviceCredentialStoreProvider>();
        services.AddSingleton<IAlertQueueEncryption, DpapiAlertQueueEncryption>();
        services.AddSingleton<IPseudonymIdStore, RegistryPseudonymIdStore>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
