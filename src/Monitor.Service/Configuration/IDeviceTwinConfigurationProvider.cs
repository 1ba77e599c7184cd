/*
 * Contract with three async methods, each taking a device client and a cancellation token: attach,
 * conditional sync, and identity reporting.
 */
using Monitor.Abstraction.Providers;

namespace Monitor.Configuration;

internal interface IDeviceTwinConfigurationProvider
{
    Task AttachAsync(IDeviceClient deviceClient, CancellationToken cancellationToken);
    Task SyncIfNeededAsync(IDeviceClient deviceClient, CancellationToken cancellationToken);
    Task ReportIdentityAsync(IDeviceClient deviceClient, CancellationToken cancellationToken);
}
