namespace Monitor.Abstraction.Models;

/// <summary>
/// Lightweight projection of <c>monitor.StorageDevices</c> for
/// drive-letter → device-identity lookups from the upload pipeline.
/// The upload path only needs the strings to send over IoT Hub.
/// </summary>
public sealed record StorageDeviceInfo
{
    /// <summary>Textual device type ("USB", "Disk", "CD-ROM", …).</summary>
    public string Type { get; init; }

    /// <summary>Hardware serial when populated, empty string for builtin storage that doesn't expose one.</summary>
    public string Serial { get; init; }
}
