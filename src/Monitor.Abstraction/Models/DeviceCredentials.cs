namespace Monitor.Abstraction.Models;

/// <summary>
/// All three IoT Hub device identity fields. Populated from the
/// <c>%ProgramData%\NetClean Technologies\monitor\device.json</c>
/// persisted by the on-device configuration agent.
/// </summary>
/// <param name="DeviceKey">Per-device authentication key minted by the Device Provisioning Service.</param>
/// <param name="AssignedHub">Fully-qualified IoT Hub host the DPS service routed this device to.</param>
/// <param name="DeviceId">The IoT Hub device identity (typically <c>&lt;prefix&gt;-&lt;serial&gt;</c>).</param>
public sealed record DeviceCredentials(string DeviceKey, string AssignedHub, string DeviceId);
