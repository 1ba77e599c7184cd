/*
 * Contract to load, save or invalidate device credentials; Load may return null.
 */
namespace Monitor.Abstraction.Providers;

using Monitor.Abstraction.Models;

public interface IDeviceCredentialStoreProvider
{
    DeviceCredentials? Load();
    void Save(DeviceCredentials credentials);
    void Invalidate();
}
