using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Monitor.Abstraction.Providers;
using Monitor.Telemetry;
using Formatting = Newtonsoft.Json.Formatting;

namespace Monitor.Configuration;

/// <summary>
/// Configuration provider that reads twin config from a local cache file on startup
/// and registers for twin update events via the C2D channel.
/// </summary>
internal sealed partial class DeviceTwinConfigurationProvider : ConfigurationProvider, IDeviceTwinConfigurationProvider
{
    /// <summary>
    /// Indented output keeps the cache file readable by hand. It is used only when writing the
    /// cache.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _persistPath;
    private readonly string _sectionPrefix;
    private readonly ILogger _logger;
    private readonly Action _exitAction;

    /// <summary>
    /// This is the highest desired-properties version already applied and written to disk. Updates
    /// at or below it are dropped. It stays 0 until a cache or a successful update sets it.
    /// </summary>
    private long _lastReportedVersion;
    private TwinInitState _initState;

    /// <param name="persistPath">The path to the cache file to read twin config from on startup.</param>
    /// <param name="sectionPrefix">The config section prefix to map twin properties to (e.g. "Monitor").</param>
    /// <param name="logger">The logger.</param>
    /// <param name="exitAction">Called when twin properties change to trigger a clean restart. Defaults to <see cref="Environment.Exit"/> with code 78.</param>
    internal DeviceTwinConfigurationProvider(string persistPath, string sectionPrefix, ILogger logger, Action? exitAction = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(persistPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(sectionPrefix);
        ArgumentNullException.ThrowIfNull(logger);

        _persistPath = persistPath;
        _sectionPrefix = sectionPrefix;
        _logger = logger;
        // The process exits instead of reloading in place. The next start then reads the freshly
        // persisted cache in Load. The exit code signals that a restart is wanted.
        _exitAction = exitAction ?? (static () => Environment.Exit(ExitCodes.RestartRequested));
    }

    /// <summary>
    /// Reads twin config from the local cache file synchronously during host startup.
    /// If the file is absent or corrupt, sets <c>NeedsColdStartSync</c> state.
    /// </summary>
    public override void Load()
    {
        // A missing cache means no twin config yet. The network fetch is deferred to
        // SyncIfNeededAsync because Load runs synchronously during startup.
        if (!File.Exists(_persistPath))
        {
            _initState = TwinInitState.NeedsColdStartSync;
            return;
        }

        try
        {
            using var stream = File.OpenRead(_persistPath);
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(stream);
            // A cache holding only a JSON null leaves Data empty and is not treated as corrupt.
            if (dict is not null)
            {
                // $reportedVersion is the bookkeeping key written by PersistToDisk and must be
                // stripped before flattening. Otherwise it would surface as
                // "{prefix}:$reportedVersion". A non-integer value leaves the version at 0, so the
                // next twin update is applied.
                if (dict.TryGetValue("$reportedVersion", out var versionElement) && versionElement.TryGetInt64(out var version))
                {
                    _lastReportedVersion = version;
                }

                dict.Remove("$reportedVersion");
                Data = BuildFlattenedData(dict);
            }
        }
        catch (Exception ex)
        {
            // Any read or parse failure deletes the file so a later persist starts fresh. Only an
            // IOException from the delete is swallowed; any other delete failure propagates out of
            // Load.
            try
            {
                File.Delete(_persistPath);
            }
            catch (IOException)
            {
                // Best-effort delete of corrupt cache file
            }

            _initState = TwinInitState.NeedsColdStartSync;
            LogCorruptTwinConfigRemoved(_logger, ex);
        }
    }

    /// <summary>
    /// Registers for twin update (C2D) events on the device client.
    /// Called after the device is connected. Separate from <see cref="Load"/> to avoid
    /// a network call during synchronous host startup.
    /// </summary>
    public async Task AttachAsync(IDeviceClient deviceClient, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(deviceClient);

        await deviceClient.SetDesiredPropertyUpdateCallbackAsync(OnDesiredPropertyChangedAsync, null, cancellationToken).ConfigureAwait(false);

        LogProviderAttached(_logger);
    }

    /// <summary>
    /// Performs a one-time twin fetch on fresh provisioning to seed the local cache.
    /// </summary>
    public async Task SyncIfNeededAsync(IDeviceClient deviceClient, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(deviceClient);

        // Once a sync succeeds, this becomes a no-op. A failure leaves the state pending, so the
        // next call retries.
        if (_initState != TwinInitState.NeedsColdStartSync)
        {
            return;
        }

        try
        {
            var twin = await deviceClient.GetTwinAsync(cancellationToken).ConfigureAwait(false);
            // The fetched twin goes through the same path as a pushed update. Caching, version
            // tracking and the restart-on-change all apply to it.
            await OnDesiredPropertyChangedAsync(twin.Properties.Desired, null).ConfigureAwait(false);
            // The handler reports failure only by not advancing the version. Throwing here routes
            // that case into the failure log and keeps the state pending.
            if (_lastReportedVersion < twin.Properties.Desired.Version)
            {
                throw new InvalidDataException("Desired twin properties were not applied.");
            }

            _initState = TwinInitState.Ready;
            LogColdStartSyncCompleted(_logger);
        }
        catch (Exception ex)
        {
            LogColdStartSyncFailed(_logger, ex);
        }
    }

    private Task OnDesiredPropertyChangedAsync(TwinCollection desiredProperties, object? userContext)
    {
        // Duplicate and stale deliveries are dropped by version. For example, version 5 arriving
        // after 7 is skipped.
        var version = desiredProperties.Version;

        LogDesiredPropertyUpdateReceived(_logger, version);

        if (version <= _lastReportedVersion)
        {
            LogTwinVersionSkipped(_logger, version);
            return Task.CompletedTask;
        }

        // On failure the version is not advanced, so a redelivery of the same version is attempted
        // again.
        if (!TryApplyAndPersist(desiredProperties, version, out var valuesChanged))
        {
            return Task.CompletedTask;
        }

        // The version advances even when values are unchanged, so a redelivery of it is skipped
        // next time.
        _lastReportedVersion = version;

        if (valuesChanged)
        {
            LogTwinPropertiesChangedRestarting(_logger);
            // Exit happens only after a successful persist, so the restarted process loads these
            // values from the cache.
            _exitAction();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies desired properties through the config pipeline and writes the result atomically to disk.
    /// Returns <see langword="false"/> if deserialization, parsing, or persistence failed.
    /// </summary>
    private bool TryApplyAndPersist(TwinCollection desiredProperties, long incomingVersion, out bool valuesChanged)
    {
        // There are two try blocks. Parse failures are logged here; persist failures are already
        // logged inside PersistToDisk.
        valuesChanged = false;
        Dictionary<string, JsonElement>? result;
        Dictionary<string, string?> newData;

        try
        {
            result = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(desiredProperties.ToJson(Formatting.None));
            if (result is null)
            {
                return false;
            }

            // $version and $metadata are twin bookkeeping, not settings. Left in, they would
            // become config keys.
            result.Remove("$version");
            result.Remove("$metadata");

            newData = BuildFlattenedData(result);
            // The comparison runs before Data is replaced, so it is against the currently
            // published values.
            valuesChanged = !DataUnchanged(newData);
            if (!valuesChanged)
            {
                LogTwinPropertiesUnchanged(_logger);
            }
        }
        catch (Exception ex)
        {
            LogApplyTwinPropertyFailed(_logger, ex);
            return false;
        }

        try
        {
            // The file is written even when values are unchanged so the cached version advances.
            // It is written before Data is published, so a failed write leaves both the file and
            // the in-memory config unchanged.
            PersistToDisk(incomingVersion, result!);
            if (valuesChanged)
            {
                // Publish new values via our own provider.
                Data = newData;
            }

            return true;
        }
        catch
        {
            // PersistToDisk already logged the exception.
            return false;
        }
    }

    private Dictionary<string, string?> BuildFlattenedData(Dictionary<string, JsonElement> properties)
    {
        // Keys are case-insensitive like configuration keys. Two twin keys differing only in case
        // collapse into one, and the later one wins.
        var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in properties)
        {
            // For example, prefix "Monitor" with {"Logging":{"LogLevel":{"Default":"Debug"}}}
            // yields "Monitor:Logging:LogLevel:Default" = "Debug".
            FlattenElement($"{_sectionPrefix}:{key}", value, data);
        }

        return data;
    }

    private bool DataUnchanged(Dictionary<string, string?> newData)
    {
        // A key count mismatch, including removed keys, counts as a change. Values compare
        // ordinally, so "True" versus "true" is also a change.
        if (Data.Count != newData.Count)
        {
            return false;
        }

        foreach (var (key, value) in newData)
        {
            if (!Data.TryGetValue(key, out var existing) || !string.Equals(existing, value, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static void FlattenElement(string prefix, JsonElement element, Dictionary<string, string?> data)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    FlattenElement($"{prefix}:{property.Name}", property.Value, data);
                }

                break;

            case JsonValueKind.Array:
                // Arrays map to index segments. For example, ["a","b"] under "X" gives "X:0"="a"
                // and "X:1"="b". Empty arrays and objects produce no key at all.
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    FlattenElement($"{prefix}:{index}", item, data);
                    index++;
                }

                break;

            default:
                data[prefix] = element.ToString();
                break;
        }
    }

    /// <summary>
    /// Merges desired properties with <c>$reportedVersion</c> and writes the result atomically to the cache file.
    /// </summary>
    private void PersistToDisk(long version, Dictionary<string, JsonElement> properties)
    {
        try
        {
            var directory = Path.GetDirectoryName(_persistPath);
            if (directory is not null)
            {
                Directory.CreateDirectory(directory);
            }

            // The version is added to a copy so the caller's dictionary is left without the
            // bookkeeping key.
            var combined = new Dictionary<string, JsonElement>(properties)
            {
                ["$reportedVersion"] = JsonSerializer.SerializeToElement(version),
            };

            // The data goes to a sibling temp file that is then renamed over the target. A crash
            // mid-write therefore leaves the old cache intact instead of a truncated file that
            // Load would delete as corrupt.
            var tempPath = _persistPath + ".tmp";
            try
            {
                // The stream is closed before the move so the temp file is not held open while it
                // is renamed.
                using (var fs = File.Create(tempPath))
                {
                    JsonSerializer.Serialize(fs, combined, JsonOptions);
                }

                File.Move(tempPath, _persistPath, overwrite: true);
            }
            catch (Exception)
            {
                // Only an IOException from cleanup is swallowed, and the original exception is
                // rethrown.
                try
                {
                    File.Delete(tempPath);
                }
                catch (IOException)
                {
                    // Best-effort cleanup
                }

                throw;
            }
        }
        catch (Exception ex)
        {
            LogPersistTwinConfigFailed(_logger, ex, _persistPath);
            // The rethrow makes TryApplyAndPersist report failure so the version is not advanced.
            throw;
        }
    }

    /// <summary>
    /// Reports agent identity (version, OS, machine name) as twin reported properties.
    /// No-op once already reported this session with the twin configuration loaded.
    /// </summary>
    public async Task ReportIdentityAsync(IDeviceClient deviceClient, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(deviceClient);

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Only IdentityReported skips. While the state is NeedsColdStartSync, identity is reported
        // again on every call.
        if (_initState == TwinInitState.IdentityReported)
        {
            LogAgentIdentityAlreadyReported(_logger);
            return;
        }

        try
        {
            var reported = new TwinCollection
            {
                ["agentVersion"] = AgentIdentity.Version,
                ["os"] = AgentIdentity.Os,
                ["osVersion"] = AgentIdentity.OsVersion,
                ["machineName"] = AgentIdentity.MachineName,
            };

            await deviceClient.UpdateReportedPropertiesAsync(reported, cancellationToken).ConfigureAwait(false);
            if (_initState == TwinInitState.Ready)
            {
                // A failed cold-start sync stays pending, to be retried on the next connect.
                _initState = TwinInitState.IdentityReported;
            }

            LogAgentIdentityReported(_logger);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Shutting down; exit the background task quietly.
        }
        catch (Exception ex)
        {
            LogReportAgentIdentityFailed(_logger, ex);
        }
    }

    /// <summary>
    /// State machine for twin initialization to prevent redundant fetches on reconnect.
    /// Ordered by progress — each state implies all previous were completed.
    /// </summary>
    private enum TwinInitState
    {
        /// <summary>No twin data loaded — cache was absent or corrupt. Must fetch on next connect.</summary>
        NeedsColdStartSync = 0,

        /// <summary>Twin configuration is loaded. Agent identity has not been reported yet this session.</summary>
        Ready = 1,

        /// <summary>Agent version/OS/machine name pushed to IoT Hub reported properties. Do not repeat.</summary>
        IdentityReported = 2,
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "Corrupt twin config removed — will sync from IoT Hub on connect.")]
    private static partial void LogCorruptTwinConfigRemoved(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 2, Level = LogLevel.Information, Message = "Device twin configuration provider attached.")]
    private static partial void LogProviderAttached(ILogger logger);

    [LoggerMessage(EventId = 3, Level = LogLevel.Information, Message = "Cold-start twin sync completed.")]
    private static partial void LogColdStartSyncCompleted(ILogger logger);

    [LoggerMessage(EventId = 4, Level = LogLevel.Warning, Message = "Cold-start twin sync failed — will retry on next reconnect.")]
    private static partial void LogColdStartSyncFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 5, Level = LogLevel.Debug, Message = "Device twin version {Version} already reported — skipping.")]
    private static partial void LogTwinVersionSkipped(ILogger logger, long version);

    [LoggerMessage(EventId = 6, Level = LogLevel.Warning, Message = "Received desired property update version {Version}.")]
    private static partial void LogDesiredPropertyUpdateReceived(ILogger logger, long version);

    [LoggerMessage(EventId = 7, Level = LogLevel.Debug, Message = "Device twin properties unchanged — skipping restart.")]
    private static partial void LogTwinPropertiesUnchanged(ILogger logger);

    [LoggerMessage(EventId = 8, Level = LogLevel.Warning, Message = "Failed to apply desired twin properties; version not advanced.")]
    private static partial void LogApplyTwinPropertyFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 9, Level = LogLevel.Warning, Message = "Failed to persist twin config to {Path}.")]
    private static partial void LogPersistTwinConfigFailed(ILogger logger, Exception ex, string path);

    [LoggerMessage(EventId = 10, Level = LogLevel.Debug, Message = "Agent identity already reported; skipping.")]
    private static partial void LogAgentIdentityAlreadyReported(ILogger logger);

    [LoggerMessage(EventId = 11, Level = LogLevel.Information, Message = "Reported agent identity to device twin.")]
    private static partial void LogAgentIdentityReported(ILogger logger);

    [LoggerMessage(EventId = 12, Level = LogLevel.Warning, Message = "Failed to report agent identity to device twin.")]
    private static partial void LogReportAgentIdentityFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 13, Level = LogLevel.Information, Message = "Twin properties changed — restarting to apply new configuration.")]
    private static partial void LogTwinPropertiesChangedRestarting(ILogger logger);
}
