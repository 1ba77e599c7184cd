namespace Monitor.Abstraction.Models;

/// <summary>
/// IoT Hub Device Provisioning Service enrolment material. The
/// installer or server-side provisioner writes both fields into
/// <c>%ProgramData%\NetClean Technologies\monitor\provisioning.json</c>;
/// the monitor reads them on startup to mint a per-device key.
/// </summary>
/// <param name="IdScope">The DPS ID scope (e.g. <c>0ne00000000</c>).</param>
/// <param name="GroupKeyBase64">The symmetric key from the DPS enrolment group, base64-encoded.</param>
public readonly record struct ProvisioningData(string IdScope, string GroupKeyBase64);
