/*
 * Contract that asynchronously returns a connected DeviceClientAdapter and exposes a synchronous
 * Invalidate.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Monitor.Services;

internal interface IDeviceProvisioner
{
    Task<DeviceClientAdapter> ConnectWithRetryAsync(CancellationToken cancellationToken);
    void Invalidate();
}
