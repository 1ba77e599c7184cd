/*
 * Waits for a hash prefilter to report ready, then starts the file monitor provider and pipes its
 * raw events through a file scan stage, reading the resulting hash matches one at a time. Each
 * match becomes a detection payload: the target and previous paths are normalized, optional
 * storage device info is looked up, and the current active sessions are captured. Matches whose
 * target path normalizes to blank are discarded. Payloads go to the persistent ingest buffer. A
 * failure while handling one match is logged and only that match is dropped, so the loop keeps
 * reading until the match channel ends.
 */
using System.Threading.Channels;
using Monitor.Abstraction;
using Monitor.Abstraction.Models;
using Monitor.Detection;
using Monitor.Abstraction.Providers;
using Monitor.Pipeline;
using Monitor.Services;
using Monitor.Telemetry;

namespace Monitor.Workers;

/// <summary>
/// Consumes file system events from the active provider once the hash prefilter is ready,
/// runs them through the file scan stage and turns each hash match into a detection payload
/// that is queued for telemetry.
/// </summary>
internal sealed partial class FileMonitorWorker : BackgroundService
{
    private readonly IFileMonitorProvider _provider;
    private readonly IHashPrefilter _prefilter;
    private readonly IPersistentQueueIngestBuffer _ingestBuffer;
    private readonly FileScanStage _fileScanStage;
    private readonly IFilePathNormalizer _pathNormalizer;
    private readonly IActiveSessionProvider _activeSessionProvider;
    private readonly ILogger<FileMonitorWorker> _logger;
    /// <summary>
    /// Optional dependency; when null, every payload is built without storage metadata.
    /// </summary>
    private readonly IStorageDeviceInfoProvider? _storageDeviceInfoProvider;
    /// <summary>
    /// Optional; each metrics call is skipped when null.
    /// </summary>
    private readonly ScannerMetrics? _metrics;

    /// <summary>
    /// Interval between stall warnings. For example, a prefilter that becomes ready after 150
    /// seconds produces two warnings, at 60 and 120 seconds.
    /// </summary>
    private static readonly TimeSpan PrefilterStallThreshold = TimeSpan.FromSeconds(60);

    public FileMonitorWorker(
        IFileMonitorProvider provider,
        IHashPrefilter prefilter,
        IPersistentQueueIngestBuffer ingestBuffer,
        FileScanStage fileScanStage,
        IFilePathNormalizer pathNormalizer,
        IActiveSessionProvider activeSessionProvider,
        ILogger<FileMonitorWorker> logger,
        IStorageDeviceInfoProvider? storageDeviceInfoProvider = null,
        ScannerMetrics? metrics = null)
    {
        _provider = provider;
        _prefilter = prefilter;
        _ingestBuffer = ingestBuffer;
        _fileScanStage = fileScanStage;
        _pathNormalizer = pathNormalizer;
        _activeSessionProvider = activeSessionProvider;
        _logger = logger;
        _storageDeviceInfoProvider = storageDeviceInfoProvider;
        _metrics = metrics;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Gate pipeline startup on prefilter readiness, warning periodically while it is still not ready.
        LogWaitingForPrefilter(_logger);
        // The readiness task is created once and reused across loop passes, so each pass only
        // starts a fresh delay.
        var readyTask = _prefilter.WaitUntilReadyAsync(stoppingToken);
        while (!readyTask.IsCompleted)
        {
            // Task.WhenAny never rethrows, so a faulted or canceled readiness task simply ends
            // this wait and the loop condition then sees it as completed.
            await Task.WhenAny(readyTask, Task.Delay(PrefilterStallThreshold, stoppingToken)).ConfigureAwait(false);
            if (!readyTask.IsCompleted)
            {
                LogPrefilterStalled(_logger);
            }
        }
        // Awaiting the completed task again surfaces any exception or cancellation from the
        // readiness wait before the pipeline starts.
        await readyTask.ConfigureAwait(false);
        LogPrefilterReady(_logger);

        var rawEvents = _provider.Start(stoppingToken);
        // Only the first element the scan stage returns, the match channel, is read here. The
        // provider's event stream is handed straight into the stage.
        var (matchChannel, _) = _fileScanStage.Start(rawEvents, 256, 2, stoppingToken);

        await foreach (var match in matchChannel.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            try
            {
                // A null result means the target path could not be normalized; the match is
                // skipped without logging a detection or enqueueing anything.
                var payload = MapToPayload(match, _pathNormalizer);
                if (payload is null)
                {
                    continue;
                }

                // The detection is logged with the raw file and previous paths from the match, not
                // the normalized ones placed in the payload.
                LogDetectionInformation(_logger, match.Timestamp, match.ProcessName, match.ProcessId, match.FilePath, match.Kind, match.Category, match.EventType, match.PreviousPath, match.Sha1Hex);
                _ingestBuffer.TryEnqueue(payload);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Intentional one-event-per-catch: each match is independent, so a failure on one item must
                // not drop subsequent items in the stream.
                LogDetectionEventFailed(_logger);
                // The summary is logged at Critical, but the exception itself is logged only at
                // Debug, so it appears only when debug logging is enabled.
                LogDetectionEventFailedDetail(_logger, ex);
            }
        }

        // Reached when the match channel completes. Cancellation raised by ReadAllAsync propagates
        // out of the loop instead, and skips this line.
        LogWorkerStopping(_logger);
    }

    /// <summary>
    /// Maps a detection match to the telemetry payload.
    /// </summary>
    internal DetectionPayload? MapToPayload(HashMatch match, IFilePathNormalizer pathNormalizer)
    {
        // IsNullOrWhiteSpace treats null, empty and whitespace-only results alike, and any of them
        // drops the whole detection.
        var normalizedTargetPath = pathNormalizer.TryNormalize(match.FilePath);
        if (string.IsNullOrWhiteSpace(normalizedTargetPath))
        {
            _metrics?.PathNormalizationSkipped();
            LogDetectionDiscardedPathNormalizationEmpty(_logger);
            return null;
        }

        // The previous path is optional. If it fails to normalize, the payload is still built with
        // a null PreviousPath. Only a null result is logged, and a whitespace result passes
        // through unchanged.
        string? normalizedPreviousPath = null;
        var rawPreviousPath = match.PreviousPath;
        if (rawPreviousPath is not null)
        {
            normalizedPreviousPath = pathNormalizer.TryNormalize(rawPreviousPath);
            if (normalizedPreviousPath is null)
            {
                LogDetectionPreviousPathCouldNotBeNormalized(_logger);
                LogDetectionPreviousPathNormalizationReturnedNull(_logger, rawPreviousPath);
            }
        }

        // The filename comes from the raw match path, while the storage lookup uses the normalized
        // path. Active sessions are queried afresh for every detection.
        return new DetectionPayload
        {
            Process = new ProcessEventPayload
            {
                Name = match.ProcessName,
                Path = match.ProcessPath,
                User = new UserPayload
                {
                    Username = match.UserName,
                    Domain = match.UserDomain,
                    Id = match.UserSid,
                },
            },
            File = new FilePayload
            {
                Sha1 = match.Sha1Hex,
                Filename = ExtractFilename(match.FilePath),
                Path = normalizedTargetPath,
                PreviousPath = normalizedPreviousPath,
                Size = match.FileSizeBytes,
                Storage = NormalizeStorageDeviceInfo(GetStorageDeviceInfo(normalizedTargetPath)),
            },
            EventType = match.EventType,
            Confidence = match.Confidence,
            Device = new DevicePayload
            {
                MachineName = AgentIdentity.MachineName,
            },
            Timestamp = match.Timestamp,
            ActiveUsers = BuildActiveUsers(_activeSessionProvider.GetActiveSessions()),
            Detection = new DetectionContext { Type = "OnAccess" },
        };
    }

    /// <summary>
    /// Copies each resolved user into a UserPayload in the same order. An empty input yields an
    /// empty list, not null, and the list is presized to the input count.
    /// </summary>
    private static List<UserPayload> BuildActiveUsers(IReadOnlyList<ResolvedUser> activeUsers)
    {
        var count = activeUsers.Count;
        var result = new List<UserPayload>(count);
        for (var i = 0; i < count; i++)
        {
            var u = activeUsers[i];
            result.Add(new UserPayload { Username = u.Name, Domain = u.Domain, Id = u.SidString });
        }
        return result;
    }

    /// <summary>
    /// Any exception from the provider is swallowed here. It is counted under "storage.lookup" when
    /// metrics exist and is logged, and the method returns null so the detection still goes out.
    /// </summary>
    private StorageDeviceInfo? GetStorageDeviceInfo(string filePath)
    {
        if (_storageDeviceInfoProvider is null)
        {
            return null;
        }

        try
        {
            return _storageDeviceInfoProvider.GetStorageDeviceInfo(filePath);
        }
        catch (Exception ex)
        {
            _metrics?.Error("storage.lookup");
            LogStorageDeviceInfoLookupFailed(_logger, ex);
            return null;
        }
    }

    /// <summary>
    /// Blank fields become null, and if both end up null the storage block is omitted. For example,
    /// Type " USB " with Serial "  " yields Type "USB" and Serial null.
    /// </summary>
    private static StorageDeviceInfo? NormalizeStorageDeviceInfo(StorageDeviceInfo? storageDeviceInfo)
    {
        if (storageDeviceInfo is null)
        {
            return null;
        }

        var type = NormalizeStorageDeviceInfoField(storageDeviceInfo.Type);
        var serial = NormalizeStorageDeviceInfoField(storageDeviceInfo.Serial);
        return type is null && serial is null
            ? null
            : new StorageDeviceInfo { Type = type, Serial = serial };
    }

    private static string? NormalizeStorageDeviceInfoField(string? value)
    {
        // Null, empty or whitespace-only values become null; anything else is returned trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string ExtractFilename(string path)
    {
        // Splits on whichever separator comes last, backslash or forward slash. For example,
        // "C:\dir/a.txt" gives "a.txt", a path ending in a separator gives an empty string, and a
        // path with no separator is returned whole.
        var slash = path.LastIndexOfAny(['\\', '/']);
        return slash >= 0 ? path[(slash + 1)..] : path;
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "File monitor worker waiting for prefilter to be ready...")]
    private static partial void LogWaitingForPrefilter(ILogger logger);

    [LoggerMessage(EventId = 2, Level = LogLevel.Information, Message = "Prefilter ready — starting pipeline.")]
    private static partial void LogPrefilterReady(ILogger logger);

    /// <summary>
    /// Emitted once per stall interval for as long as the prefilter is not ready.
    /// </summary>
    [LoggerMessage(EventId = 8, Level = LogLevel.Warning, Message = "Bloom filter still not ready — detections are paused. Check bloom filter URL and network connectivity.")]
    private static partial void LogPrefilterStalled(ILogger logger);

    [LoggerMessage(
        EventId = 3,
        Level = LogLevel.Information,
        Message = "Detection: '{FilePath}' [{Kind}/{Category}] action {EventType} (prev: {PreviousPath}) hash {Hash} process {ProcessName} ({ProcessId}) at {Timestamp:O}")]
    internal static partial void LogDetectionInformation(
        ILogger logger,
        DateTime timestamp,
        string processName,
        uint processId,
        string filePath,
        FileMagicKind kind,
        MediaCategory category,
        FileEventType eventType,
        string? previousPath,
        string? hash);

    [LoggerMessage(EventId = 6, Level = LogLevel.Information, Message = "File monitor worker stopping.")]
    private static partial void LogWorkerStopping(ILogger logger);

    [LoggerMessage(EventId = 5, Level = LogLevel.Warning, Message = "Storage device info lookup failed; continuing without storage metadata.")]
    private static partial void LogStorageDeviceInfoLookupFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 4, Level = LogLevel.Warning, Message = "Detection discarded — path normalisation returned empty for a confirmed hash match.")]
    private static partial void LogDetectionDiscardedPathNormalizationEmpty(ILogger logger);

    [LoggerMessage(EventId = 9, Level = LogLevel.Warning, Message = "Detection previous path could not be normalized.")]
    private static partial void LogDetectionPreviousPathCouldNotBeNormalized(ILogger logger);

    [LoggerMessage(EventId = 10, Level = LogLevel.Debug, Message = "Detection previous path normalization returned null. Raw previous path: {RawPreviousPath}")]
    private static partial void LogDetectionPreviousPathNormalizationReturnedNull(ILogger logger, string rawPreviousPath);

    [LoggerMessage(EventId = 11, Level = LogLevel.Critical, Message = "Detection event processing failed; event dropped.")]
    private static partial void LogDetectionEventFailed(ILogger logger);

    [LoggerMessage(EventId = 12, Level = LogLevel.Debug, Message = "Detection event processing exception detail.")]
    private static partial void LogDetectionEventFailedDetail(ILogger logger, Exception ex);
}
