/*
 * Gets device credentials, either from the credential store or by registering through DPS, then
 * opens a DeviceClient on the assigned hub and returns it wrapped in a DeviceClientAdapter.
 * Provisioning runs only when the store has nothing; it saves what it gets, so later connects
 * reuse the stored credentials until Invalidate clears them.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Monitor.Abstraction;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;
using Monitor.Configuration;

namespace Monitor.Services;

/// <summary>
/// Opens the device client on the device's IoT Hub, first provisioning the device through DPS
/// (symmetric-key group enrollment) when no credentials are stored.
/// </summary>
internal sealed partial class DeviceProvisioner(
    IProvisioningKeyProvider provisioningKeyProvider,
    IDeviceCredentialStoreProvider credentialStore,
    IOptions<IoTHubOptions> options,
    ILogger<DeviceProvisioner> logger) : IDeviceProvisioner
{
    private const string GlobalDeviceEndpoint = "global.azure-devices-provisioning.net";

    public async Task<DeviceClientAdapter> ConnectWithRetryAsync(CancellationToken cancellationToken)
    {
        // Stored credentials win. DPS is contacted only when Load returns null, and any failure
        // there propagates to the caller.
        var credentials = credentialStore.Load() ?? await ProvisionAsync(cancellationToken).ConfigureAwait(false);

        var deviceClient = DeviceClient.Create(
            credentials.AssignedHub,
            new DeviceAuthenticationWithRegistrySymmetricKey(credentials.DeviceId, credentials.DeviceKey));
        // A client whose OpenAsync fails is disposed before the exception is rethrown, so a failed
        // attempt leaves no open resources behind and the caller sees the original exception.
        try
        {
            await deviceClient.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            deviceClient.Dispose();
            throw;
        }

        LogConnected(logger, credentials.DeviceId, credentials.AssignedHub);
        return new DeviceClientAdapter(deviceClient);
    }

    /// <summary>Drops the stored credentials so that the next connect provisions again.</summary>
    public void Invalidate() => credentialStore.Invalidate();

    private async Task<DeviceCredentials> ProvisionAsync(CancellationToken cancellationToken)
    {
        var provisioningKey = provisioningKeyProvider.GetProvisioningKey();
        // A provisioning key that decodes supplies both the id scope and the group key. Otherwise
        // both come from IoTHubOptions, and a missing value of either throws
        // InvalidOperationException.
        var data = provisioningKey is not null && ProvisioningKeyCodec.TryDecode(provisioningKey, out var decoded)
            ? decoded
            : new ProvisioningData(
                options.Value.IdScope ?? throw new InvalidOperationException("No provisioning key and no IoTHub:IdScope configured."),
                options.Value.GroupKeyBase64 ?? throw new InvalidOperationException("No provisioning key and no IoTHub:GroupKeyBase64 configured."));

        // The configured RegistrationId takes precedence over the provider's value. With neither
        // available, provisioning stops with InvalidOperationException.
        var registrationId = options.Value.RegistrationId
            ?? provisioningKeyProvider.GetRegistrationId()
            ?? throw new InvalidOperationException("No registration id available.");

        // The device key is the Base64 HMAC-SHA256 of the UTF-8 registration id, keyed with the
        // decoded group key, as symmetric-key group enrollment expects. The same group key and
        // registration id always give the same device key. A group key that is not valid Base64
        // throws FormatException.
        using var hmac = new HMACSHA256(Convert.FromBase64String(data.GroupKeyBase64));
        var deviceKey = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(registrationId)));

        using var security = new SecurityProviderSymmetricKey(registrationId, deviceKey, null);
        using var transport = new ProvisioningTransportHandlerMqtt();
        var provisioningClient = ProvisioningDeviceClient.Create(GlobalDeviceEndpoint, data.IdScope, security, transport);
        var result = await provisioningClient.RegisterAsync(cancellationToken).ConfigureAwait(false);

        // Credentials are saved before they are returned, so the next connect loads them and skips
        // DPS.
        var credentials = new DeviceCredentials(deviceKey, result.AssignedHub, result.DeviceId);
        credentialStore.Save(credentials);
        LogProvisioned(logger, result.DeviceId, result.AssignedHub);
        return credentials;
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "Device {DeviceId} provisioned to {AssignedHub}.")]
    private static partial void LogProvisioned(ILogger logger, string deviceId, string assignedHub);

    [LoggerMessage(EventId = 2, Level = LogLevel.Information, Message = "Device {DeviceId} connected to {AssignedHub}.")]
    private static partial void LogConnected(ILogger logger, string deviceId, string assignedHub);
}
