/*
 * Reads the provisioning key and a registration id from a fixed key under HKEY_LOCAL_MACHINE. The
 * provisioning key is read fresh on every call. The registration id is read once, or generated and
 * written back when absent, then cached in the instance. A SecurityException becomes a null
 * result, and each step of the registration id path is logged through source-generated methods.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Monitor.Abstraction.Providers;
using Monitor.Windows.Internal;
using System;
using System.Buffers.Text;
using System.Security.Cryptography;

namespace Monitor.Windows.Credentials;

internal sealed partial class WindowsProvisioningKeyProvider : IProvisioningKeyProvider
{

    private const string RegistryKeyPath = @"SOFTWARE\DalvoTra Technologies\Monitor";
    private const string ProvisioningKeyValueName = "ProvisioningKey";
    private const string RegistrationIdValueName = "RegistrationId";
    private string? _cachedRegistrationId;
    private readonly ILogger<WindowsProvisioningKeyProvider> _logger;

    public WindowsProvisioningKeyProvider(ILogger<WindowsProvisioningKeyProvider> logger)
    {
        // The registration id path logs through this logger, so a null logger fails construction
        // at once.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }


    public string? GetProvisioningKey()
    {
        try
        {
            // A missing key makes OpenSubKey return null. A missing or non-string value is turned
            // into null by the as cast.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            return key?.GetValue(ProvisioningKeyValueName) as string;
        }
        catch (System.Security.SecurityException)
        {
            return null;
        }
    }

    public string? GetRegistrationId()
    {
        // Once an id is cached, the registry is not read again by this instance, so later registry
        // edits go unseen.
        if (_cachedRegistrationId is not null)
        {
            return _cachedRegistrationId;
        }
        try
        {
            LogOpeningRegistryKeyForRead(_logger);
                using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
                var stored = key?.GetValue(RegistrationIdValueName) as string;
                // A blank or whitespace-only stored value counts as absent and is replaced by a
                // new id.
                if (stored is not null && !string.IsNullOrWhiteSpace(stored))
                {

                    LogExistingRegistrationIdFound(_logger);
                    _cachedRegistrationId = stored;
                    return stored;
                }

                LogGeneratingNewRegistrationId(_logger);
                var generated = GenerateBase64UrlRegistrationId();
                LogOpeningRegistryKeyForWrite(_logger);
                // Opening with write access does not create the key. If the key is absent, nothing
                // is written and null is returned, and the next call generates a fresh id.
                using var writeKey = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, true);
                if (writeKey is null)
                {
                    LogRegistrationIdWriteKeyNull(_logger);
                    return null;
                }
                writeKey.SetValue(RegistrationIdValueName, generated, RegistryValueKind.String);
                LogRegistrationIdWrittenToRegistry(_logger);
                // The id is cached only after the write succeeds, so later runs read the same id
                // from the registry.
                _cachedRegistrationId = generated;
                return generated;
            
        }
        catch (System.Security.SecurityException)
        {
            if (_cachedRegistrationId is not null)
            {
                return _cachedRegistrationId;
            }
            // Access denied on either the read or the write leaves nothing cached, so the next
            // call tries again.
            LogRegistrationIdSecurityException(_logger);
            return null;
        }
    }

    /// <summary>A random registration id: 16 random bytes as base64url.</summary>
    private static string GenerateBase64UrlRegistrationId()
        => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// Both warning-level messages mark outcomes where GetRegistrationId returns null.
    /// </summary>
    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "RegistrationId write skipped — registry key could not be opened for writing.")]
    static partial void LogRegistrationIdWriteKeyNull(ILogger<WindowsProvisioningKeyProvider> logger);

    [LoggerMessage(EventId = 2, Level = LogLevel.Debug, Message = "Opening registry key for read")]
    static partial void LogOpeningRegistryKeyForRead(ILogger<WindowsProvisioningKeyProvider> logger);

    [LoggerMessage(EventId = 3, Level = LogLevel.Debug, Message = "Existing RegistrationId found — skipping generation")]
    static partial void LogExistingRegistrationIdFound(ILogger<WindowsProvisioningKeyProvider> logger);

    [LoggerMessage(EventId = 4, Level = LogLevel.Debug, Message = "No existing RegistrationId — generating new ID")]
    static partial void LogGeneratingNewRegistrationId(ILogger<WindowsProvisioningKeyProvider> logger);

    [LoggerMessage(EventId = 5, Level = LogLevel.Debug, Message = "Opening registry key for write")]
    static partial void LogOpeningRegistryKeyForWrite(ILogger<WindowsProvisioningKeyProvider> logger);

    [LoggerMessage(EventId = 6, Level = LogLevel.Debug, Message = "RegistrationId written to registry successfully")]
    static partial void LogRegistrationIdWrittenToRegistry(ILogger<WindowsProvisioningKeyProvider> logger);

    [LoggerMessage(EventId = 7, Level = LogLevel.Warning, Message = "RegistrationId registry access denied (SecurityException) — returning null")]
    static partial void LogRegistrationIdSecurityException(ILogger<WindowsProvisioningKeyProvider> logger);

}
