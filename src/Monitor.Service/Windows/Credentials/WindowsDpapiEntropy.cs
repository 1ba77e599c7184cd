/*
 * Keeps a random 32-byte value in HKLM and hands out an HKDF-SHA256 derivation of it with a fixed
 * product salt, so callers never receive the stored bytes. GetOrCreate reuses a valid stored value
 * while Rotate always replaces it, and the value name lets separate callers keep independent
 * values under one key.
 */
using Microsoft.Win32;

using System.Security.Cryptography;

namespace Monitor.Windows.Credentials;

internal static class WindowsDpapiEntropy
{
    internal const string RegistryValueName = "DeviceEntropy";
    internal const int EntropyKeySize = 32;
    private const int DerivedEntropySize = 32;

    // Product salt — passed as the HKDF salt.
    private static readonly byte[] ProductSalt =
        "DalvoTra.Monitor.DPAPI.v1"u8.ToArray();

    internal static byte[] GetOrCreate(string registryKeyPath, string valueName = RegistryValueName)
    {
        using var key = Registry.LocalMachine.CreateSubKey(registryKeyPath, writable: true)!;
        var stored = key.GetValue(valueName) as byte[];

        // A value of any length other than 32 bytes, or one not stored as binary, counts as absent
        // and is overwritten.
        if (stored == null || stored.Length != EntropyKeySize)
        {
            stored = RandomNumberGenerator.GetBytes(EntropyKeySize);
            key.SetValue(valueName, stored, RegistryValueKind.Binary);
        }

        return HKDF.DeriveKey(
            hashAlgorithmName: HashAlgorithmName.SHA256,
            ikm: stored,
            outputLength: DerivedEntropySize,
            salt: ProductSalt);
    }

    /// <summary>
    /// Derives exactly as GetOrCreate does, so its result matches what a later GetOrCreate returns
    /// for the same value name.
    /// </summary>
    internal static byte[] Rotate(string registryKeyPath, string valueName = RegistryValueName)
    {
        using var key = Registry.LocalMachine.CreateSubKey(registryKeyPath, writable: true)!;
        var regenerated = RandomNumberGenerator.GetBytes(EntropyKeySize);
        key.SetValue(valueName, regenerated, RegistryValueKind.Binary);

        return HKDF.DeriveKey(
            hashAlgorithmName: HashAlgorithmName.SHA256,
            ikm: regenerated,
            outputLength: DerivedEntropySize,
            salt: ProductSalt);
    }
}
