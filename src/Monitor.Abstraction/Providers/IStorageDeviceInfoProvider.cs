/*
 * Returns StorageDeviceInfo for a given file path; the result is not declared nullable.
 */
using Monitor.Abstraction.Models;

namespace Monitor.Abstraction.Providers;

public interface IStorageDeviceInfoProvider
{
    StorageDeviceInfo GetStorageDeviceInfo(string filePath);
}
