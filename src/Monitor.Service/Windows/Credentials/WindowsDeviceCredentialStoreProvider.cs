/*
 * Persists device credentials as a DPAPI-protected JSON file, using machine scope plus an entropy
 * value read from or created in the HKLM registry key through WindowsDpapiEntropy. Save
 * serializes, protects and writes the file; Load reverses these steps and turns decryption or JSON
 * failures into null so the caller provisions again; Invalidate deletes the file for the same
 * purpose. Load and Save both fetch the entropy first, so either one may create it, and a newly
 * created entropy leaves any file protected under the old one unreadable.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;

using Microsoft.Win32;

namespace Monitor.Windows.Credentials;

/// <summary>
/// Windows-specific device credential store using DPAPI encryption.
/// The DPAPI entropy is kept under HKLM\SOFTWARE\DalvoTra Technologies\Monitor.
/// </summary>
internal sealed partial class WindowsDeviceCredentialStoreProvider : IDeviceCredentialStoreProvider
{
    private readonly ILogger<WindowsDeviceCredentialStoreProvider> _logger;
    private readonly string _registryKeyPath;
    private readonly string _credentialPath;

    private const string DefaultRegistryKeyPath = @"SOFTWARE\DalvoTra Technologies\Monitor";

    /// <summary>
    /// Resolves under the machine-wide common application data folder, so the file is shared by all
    /// users, in line with the LocalMachine protection scope used for it.
    /// </summary>
    private static readonly string DefaultCredentialPath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DalvoTra Technologies",
            "monitor",
            "data",
            ".data");

    public WindowsDeviceCredentialStoreProvider(ILogger<WindowsDeviceCredentialStoreProvider> logger)
        : this(logger, DefaultRegistryKeyPath, DefaultCredentialPath) { }

    /// <summary>
    /// Allows a different registry key and file path, for example in tests; both must be non-blank.
    /// </summary>
    internal WindowsDeviceCredentialStoreProvider(
        ILogger<WindowsDeviceCredentialStoreProvider> logger,
        string registryKeyPath,
        string credentialPath)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrWhiteSpace(registryKeyPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialPath);
        _logger = logger;
        _registryKeyPath = registryKeyPath;
        _credentialPath = credentialPath;
    }

    /// <summary>Loads previously stored device credentials. Returns null if not yet provisioned.</summary>
    public DeviceCredentials? Load()
    {
        // Returning null here, before the entropy lookup, means an unprovisioned device never
        // touches the registry on Load.
        if (!File.Exists(_credentialPath))
            return null;

        try
        {
            // Runs before the file is read, so a missing or wrong-size registry value is replaced
            // here; data protected under the old entropy then fails to unprotect and ends in the
            // CryptographicException branch.
            var entropy = GetOrCreateEntropy();
            var protectedData = File.ReadAllBytes(_credentialPath);
            var json = ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.LocalMachine);
            // A stored JSON null also yields null. Exceptions other than the two caught below,
            // such as IO or access errors on the file, reach the caller.
            return System.Text.Json.JsonSerializer.Deserialize<DeviceCredentials>(json);
        }
        catch (CryptographicException ex)
        {
            LogDecryptFailed(_logger, ex);
            return null;
        }
        catch (System.Text.Json.JsonException ex)
        {
            LogCorruptCredentials(_logger, ex);
            return null;
        }
    }

    /// <summary>Encrypts and persists device credentials using DPAPI.</summary>
    public void Save(DeviceCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);

        // The same entropy must be returned on Load or Unprotect fails, so the registry value and
        // the file have to stay together.
        var entropy = GetOrCreateEntropy();
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(credentials);
        var protectedData = ProtectedData.Protect(json, entropy, DataProtectionScope.LocalMachine);

        // Creates any missing parent folders; it has no effect when they already exist.
        Directory.CreateDirectory(Path.GetDirectoryName(_credentialPath)!);
        // Overwrites an existing file, so a new Save replaces earlier credentials.
        File.WriteAllBytes(_credentialPath, protectedData);
        LogCredentialsStored(_logger);
    }

    /// <summary>Deletes the encrypted credential file so that the device is provisioned again.</summary>
    /// <remarks>
    /// An <see cref="IOException"/> on delete is logged and not rethrown.
    /// </remarks>
    public void Invalidate()
    {
        // Returning early keeps a missing file from being logged as invalidated.
        if (!File.Exists(_credentialPath))
            return;

        try
        {
            File.Delete(_credentialPath);
            LogCredentialsInvalidated(_logger);
        }
        catch (IOException ex)
        {
            LogDeleteCredentialsFailed(_logger, ex);
        }
    }

    /// <summary>
    /// Returns the HKDF output of GetOrCreate, not the raw registry bytes. The read here repeats
    /// the size check in GetOrCreate only to log when a new value is about to be written; the write
    /// itself happens inside GetOrCreate.
    /// </summary>
    private byte[] GetOrCreateEntropy()
    {
        using var key = Registry.LocalMachine.CreateSubKey(_registryKeyPath, writable: true)!;
        var value = key.GetValue(WindowsDpapiEntropy.RegistryValueName) as byte[];

        if (value == null || value.Length != WindowsDpapiEntropy.EntropyKeySize)
            LogNewEntropyKeyGenerated(_logger);

        return WindowsDpapiEntropy.GetOrCreate(_registryKeyPath);
    }

    [LoggerMessage(Level = LogLevel.Warning, EventId = 1,
        Message = "Failed to decrypt stored credentials. Re-provisioning required.")]
    private static partial void LogDecryptFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, EventId = 2,
        Message = "Stored credentials are corrupted. Re-provisioning required.")]
    private static partial void LogCorruptCredentials(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Information, EventId = 3,
        Message = "Device credentials stored (DPAPI-encrypted).")]
    private static partial void LogCredentialsStored(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, EventId = 4,
        Message = "Cached credentials invalidated — re-provisioning required.")]
    private static partial void LogCredentialsInvalidated(ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning, EventId = 5,
        Message = "Failed to delete cached credentials file — may already be removed.")]
    private static partial void LogDeleteCredentialsFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Information, EventId = 6,
        Message = "Generated new device entropy key.")]
    private static partial void LogNewEntropyKeyGenerated(ILogger logger);
}
