using Monitor.Abstraction.Providers;

namespace Monitor.Workers;

/// <summary>
/// Drains buffered detections over the given device client.
/// </summary>
internal interface IDetectionDrainSession
{
    /// <summary>
    /// The client is passed per call instead of held by the session.
    /// </summary>
    Task<bool> DrainAsync(IDeviceClient deviceClient, CancellationToken cancellationToken);
}
