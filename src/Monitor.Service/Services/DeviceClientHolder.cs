using Monitor.Abstraction.Providers;

namespace Monitor.Services;

/// <summary>
/// Holds the device client of the current connection; set by the telemetry worker on each connect.
/// </summary>
internal sealed class DeviceClientHolder : IDeviceClientHolder
{
    private IDeviceClient? _current;

    /// <summary>
    /// Volatile access lets other threads see each replacement; the value is null until the first
    /// SetClient.
    /// </summary>
    public IDeviceClient? Current => Volatile.Read(ref _current);

    public void SetClient(IDeviceClient client) => Volatile.Write(ref _current, client);
}
