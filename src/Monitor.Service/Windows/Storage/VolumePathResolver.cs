/*
 * Matches a \Device\ path against the device target of each logical drive and swaps the matched
 * device prefix for the drive letter. StorageDeviceInfoProvider calls the static form directly
 * before it takes a path root.
 */
using Monitor.Abstraction.Providers;
using Monitor.Windows.Internal;

namespace Monitor.Windows.Storage;

/// <summary>
/// Turns kernel device paths (<c>\Device\HarddiskVolume3\…</c>) into drive paths (<c>C:\…</c>) through the DOS device
/// names of the logical drives; any other path, or one whose device has no drive, comes back unchanged.
/// </summary>
internal sealed class VolumePathResolver : IFilePathNormalizer
{
    private const string DevicePrefix = @"\Device\";

    public string? TryNormalize(string path) => NormalizeLookupPath(path);

    public static string NormalizeLookupPath(string path)
    {
        if (!path.StartsWith(DevicePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        foreach (var drive in Environment.GetLogicalDrives())
        {
            // Logical drives come as "C:\"; QueryDosDevice takes the bare "C:".
            var driveName = drive.TrimEnd('\\');
            var device = QueryDosDevice(driveName);
            // The backslash check stops \Device\HarddiskVolume1 from matching
            // \Device\HarddiskVolume10\a. The length check keeps that index in range, so a bare
            // device path with nothing after it isn't mapped. Example: for
            // \Device\HarddiskVolume3\a.txt with the 23-character device \Device\HarddiskVolume3
            // on C:, the result is "C:" plus "\a.txt".
            if (device is not null
                && path.Length > device.Length
                && path[device.Length] == '\\'
                && path.StartsWith(device, StringComparison.OrdinalIgnoreCase))
            {
                return driveName + path[device.Length..];
            }
        }

        return path;
    }

    private static string? QueryDosDevice(string driveName)
    {
        var buffer = new char[1024];
        try
        {
            var length = NativeMethods.QueryDosDevice(driveName, buffer, (uint)buffer.Length);
            if (length == 0)
            {
                return null;
            }

            // The buffer can hold several NUL-terminated targets; only the first is kept.
            var end = Array.IndexOf(buffer, '\0');
            return new string(buffer, 0, end < 0 ? (int)length : end);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
