/*
 * Reads and writes the pseudonym id as a string value under a fixed HKLM key. Both methods turn
 * security, access and IO failures into a null or false result instead of throwing.
 */
using Microsoft.Win32;
using Monitor.Abstraction.Providers;

namespace Monitor.Windows.Credentials;

/// <summary>
/// Keeps the pseudonym id in the registry, beside the device's other values under
/// HKLM\SOFTWARE\DalvoTra Technologies\Monitor.
/// </summary>
internal sealed class RegistryPseudonymIdStore : IPseudonymIdStore
{
    private const string RegistryKeyPath = @"SOFTWARE\DalvoTra Technologies\Monitor";
    private const string PseudonymIdValueName = "PseudonymId";

    public string? TryLoad()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            // Null when the key or the value is missing, or when the value is not a string.
            return key?.GetValue(PseudonymIdValueName) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public bool TrySave(string id)
    {
        try
        {
            // CreateSubKey opens the key, or creates it when it is missing. Writing under HKLM
            // needs administrative rights; a denial returns false.
            using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath, writable: true);
            key.SetValue(PseudonymIdValueName, id, RegistryValueKind.String);
            return true;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
