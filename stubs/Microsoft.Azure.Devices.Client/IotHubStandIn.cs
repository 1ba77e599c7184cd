// Stand-in for Azure IoT Hub and the Device Provisioning Service: a plain folder named by the
// environment variable IOTHUB_STANDIN_DIR.
//   dps/<idScope>.json                  enrollment group {"groupKey": "<base64>", "assignedHub": "<hub>"}
//   hubs/<hub>/devices/<id>/key         the device's symmetric key
//   hubs/<hub>/devices/<id>/messages/   one JSON file per device-to-cloud message, named in send order
//   hubs/<hub>/devices/<id>/twin.json   {"desired": {..., "$version": n}, "reported": {...}}
// An unset variable or a missing hub folder fails as transient; a key that doesn't match fails as
// non-transient.
using Microsoft.Azure.Devices.Client.Exceptions;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Client;

internal static class IotHubStandIn
{
    internal static readonly object TwinLock = new();

    internal static string? Root => Environment.GetEnvironmentVariable("IOTHUB_STANDIN_DIR");

    /// <summary>The device's folder in the hub, once the hub is there and the key matches.</summary>
    internal static string DeviceFolder(string hub, string deviceId, string key)
    {
        var root = Root;
        var hubFolder = root is null ? null : Path.Join(root, "hubs", hub);
        if (hubFolder is null || !Directory.Exists(hubFolder))
            throw new IotHubException($"IoT Hub '{hub}' is not reachable.", isTransient: true);

        var folder = Path.Join(hubFolder, "devices", deviceId);
        var keyPath = Path.Join(folder, "key");
        if (!File.Exists(keyPath) || File.ReadAllText(keyPath).Trim() != key)
            throw new IotHubException($"Device '{deviceId}' is not authorised on '{hub}'.", isTransient: false);

        return folder;
    }

    internal static JObject ReadTwin(string deviceFolder)
    {
        var path = Path.Join(deviceFolder, "twin.json");
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
    }

    /// <summary>Writes through a temporary file so readers never see half a file.</summary>
    internal static void WriteFile(string path, string text)
    {
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
