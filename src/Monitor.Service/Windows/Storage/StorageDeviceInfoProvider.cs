using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;
using Monitor.Windows.Internal;

namespace Monitor.Windows.Storage;

/// <summary>
/// Drive type (<see cref="DriveType"/> as text, e.g. "Removable") and volume serial of the volume a path lies on;
/// the serial is empty when the volume doesn't give one. Null for a path without a drive root (a share, or a device
/// without a drive letter).
/// </summary>
internal sealed class StorageDeviceInfoProvider : IStorageDeviceInfoProvider
{
    public StorageDeviceInfo? GetStorageDeviceInfo(string filePath)
    {
        // Kernel device paths are mapped to drive letters first, so DriveInfo gets a drive-letter
        // root.
        var root = Path.GetPathRoot(VolumePathResolver.NormalizeLookupPath(filePath));
        if (string.IsNullOrEmpty(root))
        {
            return null;
        }

        DriveInfo drive;
        try
        {
            drive = new DriveInfo(root);
        }
        catch (ArgumentException)
        {
            // DriveInfo accepts only drive-letter roots; a share root such as \\server\share
            // throws and gives null.
            return null;
        }

        return new StorageDeviceInfo
        {
            Type = drive.DriveType.ToString(),
            Serial = GetVolumeSerial(root),
        };
    }

    private static string GetVolumeSerial(string root)
    {
        try
        {
            // Eight uppercase hex digits in the invariant culture: serial 0x1A2B3C gives 001A2B3C.
            return NativeMethods.GetVolumeInformation(root, 0, 0, out var serial, out _, out _, 0, 0)
                ? serial.ToString("X8", System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return string.Empty;
        }
    }
}
