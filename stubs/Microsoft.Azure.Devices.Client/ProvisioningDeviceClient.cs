// Stand-in for the Device Provisioning Service SDK: registers against the enrollment groups of
// IotHubStandIn (dps/<idScope>.json) and creates the device in the assigned hub's folder.
using System.Security.Cryptography;
using System.Text;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Shared
{
    public sealed class SecurityProviderSymmetricKey(string registrationId, string primaryKey, string? secondaryKey) : IDisposable
    {
        internal string RegistrationId { get; } = registrationId;

        internal string PrimaryKey { get; } = primaryKey;

        internal string? SecondaryKey { get; } = secondaryKey;

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Azure.Devices.Provisioning.Client.Transport
{
    public sealed class ProvisioningTransportHandlerMqtt : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Azure.Devices.Provisioning.Client
{
    public class ProvisioningTransportException(string message, bool isTransient) : Exception(message)
    {
        public bool IsTransient { get; } = isTransient;
    }

    public sealed class DeviceRegistrationResult(string assignedHub, string deviceId)
    {
        public string AssignedHub { get; } = assignedHub;

        public string DeviceId { get; } = deviceId;
    }

    public sealed class ProvisioningDeviceClient
    {
        private readonly string _idScope;
        private readonly SecurityProviderSymmetricKey _security;

        private ProvisioningDeviceClient(string idScope, SecurityProviderSymmetricKey security)
        {
            _idScope = idScope;
            _security = security;
        }

        /// <remarks>The stand-in takes no notice of the endpoint's host name or of the transport.</remarks>
        public static ProvisioningDeviceClient Create(
            string globalDeviceEndpoint,
            string idScope,
            SecurityProviderSymmetricKey securityProvider,
            ProvisioningTransportHandlerMqtt transport)
            => new(idScope, securityProvider);

        /// <summary>
        /// Registers the device with its group enrollment: its key must be HMAC-SHA256(groupKey, registrationId).
        /// The registration id becomes the device id; a twin already there is kept.
        /// </summary>
        public Task<DeviceRegistrationResult> RegisterAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var root = IotHubStandIn.Root
                ?? throw new ProvisioningTransportException("Device Provisioning Service is not reachable.", isTransient: true);

            var groupPath = Path.Join(root, "dps", _idScope + ".json");
            if (!File.Exists(groupPath))
                throw new ProvisioningTransportException($"ID scope '{_idScope}' is not known.", isTransient: false);

            var group = JObject.Parse(File.ReadAllText(groupPath));
            var registrationId = _security.RegistrationId;
            // Where the real service checks the device's credential, this stub checks it locally
            // and accepts a device whose primary or secondary key equals the key derived from the
            // group key.
            using var hmac = new HMACSHA256(Convert.FromBase64String((string)group["groupKey"]!));
            var expectedKey = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(registrationId)));
            if (expectedKey != _security.PrimaryKey && expectedKey != _security.SecondaryKey)
                throw new ProvisioningTransportException($"Registration '{registrationId}' is unauthorised.", isTransient: false);

            var hub = (string)group["assignedHub"]!;
            var deviceFolder = Path.Join(root, "hubs", hub, "devices", registrationId);
            Directory.CreateDirectory(deviceFolder);
            IotHubStandIn.WriteFile(Path.Join(deviceFolder, "key"), expectedKey);
            var twinPath = Path.Join(deviceFolder, "twin.json");
            if (!File.Exists(twinPath))
                IotHubStandIn.WriteFile(twinPath, """{ "desired": { "$version": 1 }, "reported": {} }""");

            // The SDK's result also carries a registration status and more, but this one holds
            // only the hub and the device id.
            return Task.FromResult(new DeviceRegistrationResult(hub, registrationId));
        }
    }
}
