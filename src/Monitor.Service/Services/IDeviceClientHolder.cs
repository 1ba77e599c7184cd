using Monitor.Abstraction.Providers;

namespace Monitor.Services;

/// <summary>
/// Shared holder for the active device client so its consumers can track reconnections.
/// </summary>
internal interface IDeviceClientHolder
{
    /// <summary>
    /// Nullable, so consumers must check for null before use.
    /// </summary>
    IDeviceClient? Current { get; }
    void SetClient(IDeviceClient client);
}
