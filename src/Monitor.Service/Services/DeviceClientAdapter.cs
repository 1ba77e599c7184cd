/*
 * Forwards each IDeviceClient call unchanged to the wrapped SDK DeviceClient, so consumers can
 * work through the interface without holding the SDK type. The adapter owns the client it is
 * given: it adds no state or checks of its own, and its lifetime decides when the connection's
 * client is released.
 */
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;
using Monitor.Abstraction.Providers;

namespace Monitor.Services;

/// <summary>
/// <see cref="IDeviceClient"/> over an opened SDK <see cref="DeviceClient"/>; disposing it disposes the client.
/// </summary>
internal sealed class DeviceClientAdapter(DeviceClient deviceClient) : IDeviceClient, IDisposable
{
    public Task SendEventAsync(Message message, CancellationToken cancellationToken)
        => deviceClient.SendEventAsync(message, cancellationToken);

    public Task<Twin> GetTwinAsync(CancellationToken cancellationToken)
        => deviceClient.GetTwinAsync(cancellationToken);

    public Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties, CancellationToken cancellationToken)
        => deviceClient.UpdateReportedPropertiesAsync(reportedProperties, cancellationToken);

    public Task SetDesiredPropertyUpdateCallbackAsync(DesiredPropertyUpdateCallback callback, object? userContext, CancellationToken cancellationToken)
        => deviceClient.SetDesiredPropertyUpdateCallbackAsync(callback, userContext, cancellationToken);

    /// <summary>
    /// Disposing the adapter disposes the SDK client, so the adapter must be disposed only when the
    /// client is no longer in use.
    /// </summary>
    public void Dispose() => deviceClient.Dispose();
}
