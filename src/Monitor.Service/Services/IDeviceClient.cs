using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;

namespace Monitor.Abstraction.Providers;

/// <summary>
/// The IoT Hub device client calls the service makes, so that consumers don't hold the SDK's client.
/// </summary>
internal interface IDeviceClient
{
    /// <summary>
    /// Signatures match the SDK client's methods, so the adapter forwards each call without
    /// translation.
    /// </summary>
    Task SendEventAsync(Message message, CancellationToken cancellationToken);
    Task<Twin> GetTwinAsync(CancellationToken cancellationToken);
    Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties, CancellationToken cancellationToken);
    Task SetDesiredPropertyUpdateCallbackAsync(DesiredPropertyUpdateCallback callback, object? userContext, CancellationToken cancellationToken);
}
