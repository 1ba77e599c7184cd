using Microsoft.Extensions.Logging;

namespace Monitor.Logging;

/// <summary>
/// Options for forwarding log entries to IoT Hub (<c>DeviceTwin:Logging:IotHub</c>).
/// </summary>
internal sealed class IotHubLogForwarderOptions
{
    /// <summary>
    /// Entries below this level are never forwarded; the default is Warning.
    /// </summary>
    public LogLevel MinimumLevel { get; init; } = LogLevel.Warning;
}
