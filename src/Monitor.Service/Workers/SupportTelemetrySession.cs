/*
 * Pushes support telemetry to IoT Hub over a device client supplied by the caller, which also owns
 * its lifetime. The session runs two independent loops, and each ends when the token is cancelled.
 * The log loop forwards each line from the batch channel as a separate message tagged "log". The
 * metrics loop waits one full interval, then snapshots and resets the shared scanner counters and
 * combines them with the AgentIdentity values into a serialized "metrics-summary" message.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Monitor.Abstraction;
using Monitor.Abstraction.Providers;
using Monitor.Configuration;
using Monitor.Logging;
using Monitor.Telemetry;

namespace Monitor.Workers;

/// <summary>
/// Connection-scoped observability cycle, cooperatively cancelled through the supplied token. Loops:
/// <list type="bullet">
///   <item><description><see cref="RunLogBatchLoopAsync"/> — reads lines from the log batch channel and pushes each to IoT Hub via <c>SendEventAsync</c>.</description></item>
///   <item><description><see cref="RunMetricsLoopAsync"/> — every <c>MetricsIntervalMinutes</c> (clamped to 5–1440), sends a metrics-summary <c>Message</c> via <c>SendEventAsync</c> and snapshots-and-resets the counters.</description></item>
/// </list>
/// </summary>
internal sealed partial class SupportTelemetrySession(
    ILogBatchChannel logBatchChannel,
    ScannerMetrics metrics,
    IOptions<IoTHubOptions> options,
    TimeProvider timeProvider,
    ILogger<SupportTelemetrySession> logger) : ISupportTelemetrySession
{
    private readonly ILogBatchChannel _logBatchChannel          = logBatchChannel;
    private readonly ScannerMetrics   _metrics                  = metrics;
    private readonly IoTHubOptions    _options                  = options.Value;
    /// <summary>
    /// Falls back to the system clock when no provider is injected.
    /// </summary>
    private readonly TimeProvider     _timeProvider             = timeProvider ?? TimeProvider.System;
    private readonly ILogger          _logger                   = logger;

    public async Task RunLogBatchLoopAsync(IDeviceClient deviceClient, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(deviceClient);

        try
        {
            // Cancellation raised while waiting for the next line is handled by the outer catch,
            // and the loop also ends when the enumeration ends.
            await foreach (var line in _logBatchChannel.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    using var message = new Message(Encoding.UTF8.GetBytes(line))
                    {
                        ContentType     = "application/json",
                        ContentEncoding = "utf-8",
                    };
                    // Tags the message as a log line, which separates it from the
                    // "metrics-summary" messages sent by the metrics loop.
                    message.Properties["type"] = "log";
                    await deviceClient.SendEventAsync(message, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of this session's token ends the loop quietly; a
                    // cancellation from any other source falls through to the general handler and
                    // is logged.
                    return;
                }
                catch (IotHubException ex) when (!ex.IsTransient)
                {
                    // A non-transient hub error ends the log loop entirely, unlike the metrics
                    // loop, which logs and keeps going.
                    LogSendLogBatchAuthFailed(_logger, ex.Message);
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop moves on to the next line, so the
                    // failed line is not resent.
                    LogLogBatchSendFailed(_logger, ex);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Expected on reconnect.
        }
    }

    public async Task RunMetricsLoopAsync(IDeviceClient deviceClient, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(deviceClient);

        // For example, a configured value of 0 gives 5 minutes, 60 gives 60 minutes, and 2000
        // gives 1440 minutes.
        var interval = TimeSpan.FromMinutes(Math.Clamp(_options.MetricsIntervalMinutes, 5, 1440));
        // The timer uses the injected provider, so a fake clock can drive the ticks. The first
        // summary is sent one interval after start, not immediately.
        using var timer = new PeriodicTimer(interval, _timeProvider);

        while (true)
        {
            bool tick;
            try
            {
                tick = await timer.WaitForNextTickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }

            // WaitForNextTickAsync returns false only once the timer is stopped, so there is
            // nothing further to send.
            if (!tick)
                return;

            try
            {
                // The counters are reset at each tick before the send. Each summary therefore
                // covers only the period since the previous snapshot, whether or not that earlier
                // send succeeded.
                var snapshot = _metrics.SnapshotAndReset();
                var payload = new MetricsSummaryPayload
                {
                    AgentVersion          = AgentIdentity.Version,
                    Os                    = AgentIdentity.Os,
                    OsVersion             = AgentIdentity.OsVersion,
                    PeriodStartUtc        = snapshot.PeriodStartUtc,
                    PeriodEndUtc          = snapshot.PeriodEndUtc,
                    IntervalSeconds       = snapshot.IntervalSeconds,
                    WorkingSetBytes       = snapshot.WorkingSetBytes,
                    PrivateMemoryBytes    = snapshot.PrivateMemoryBytes,
                    CpuPercent            = snapshot.CpuPercent,
                    TraceEventsRaw        = snapshot.TraceEventsRaw,
                    TraceEventsReceived   = snapshot.TraceEventsReceived,
                    TraceChannelDropped   = snapshot.TraceChannelDropped,
                    TraceDedupFiltered    = snapshot.TraceDedupFiltered,
                    PathCacheHits         = snapshot.PathCacheHits,
                    PathCacheMisses       = snapshot.PathCacheMisses,
                    PathCacheEvictions    = snapshot.PathCacheEvictions,
                    DetectFilesOpened     = snapshot.DetectFilesOpened,
                    DetectFileOpenNull    = snapshot.DetectFileOpenNull,
                    DetectSizeFilteredSmall = snapshot.DetectSizeFilteredSmall,
                    DetectSizeFilteredLarge = snapshot.DetectSizeFilteredLarge,
                    DetectMagicMatched    = snapshot.DetectMagicMatched,
                    HashFilesHashed       = snapshot.HashFilesHashed,
                    HashBytesProcessed    = snapshot.HashBytesProcessed,
                    HashPrefilterPassed   = snapshot.HashPrefilterPassed,
                    HashPrefilterRejected = snapshot.HashPrefilterRejected,
                    TelemetrySent         = snapshot.TelemetrySent,
                    TelemetryFailed       = snapshot.TelemetryFailed,
                    Errors                = snapshot.Errors,
                    QueueWritesFailed     = snapshot.QueueWritesFailed,
                    QueueFilesCorrupt     = snapshot.QueueFilesCorrupt,
                    QueueEntriesCorrupt   = snapshot.QueueEntriesCorrupt,
                    QueueEntriesEvicted   = snapshot.QueueEntriesEvicted,
                };

                // Serializes through the source-generated JSON context rather than reflection.
                var json = JsonSerializer.Serialize(payload, TelemetryJsonContext.Default.MetricsSummaryPayload);
                using var message = new Message(Encoding.UTF8.GetBytes(json))
                {
                    ContentType        = "application/json",
                    ContentEncoding    = "utf-8",
                };
                message.Properties["type"] = "metrics-summary";

                await deviceClient.SendEventAsync(message, ct).ConfigureAwait(false);
                LogMetricsSummarySent(_logger, snapshot.IntervalSeconds);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // As in the log loop, only this session's cancellation ends the loop quietly.
                return;
            }
            catch (Exception ex)
            {
                // Every other failure, including non-transient hub errors, is logged, and the loop
                // waits for the next tick.
                LogMetricsSendFailed(_logger, ex);
            }
        }
    }

    /// <summary>
    /// Source-generated logging methods. Where an exception is passed, it is attached to the log
    /// entry rather than formatted into the message text.
    /// </summary>
    [LoggerMessage(
        EventId = 11,
        Level   = LogLevel.Warning,
        Message = "Failed to send log batch — continuing.")]
    private static partial void LogLogBatchSendFailed(ILogger logger, Exception ex);

    [LoggerMessage(
        Level   = LogLevel.Warning,
        Message = "IoT Hub log-batch send failed with auth error — stopping: {Reason}")]
    private static partial void LogSendLogBatchAuthFailed(ILogger logger, string reason);

    [LoggerMessage(
        EventId = 5,
        Level   = LogLevel.Warning,
        Message = "Failed to send metrics summary — continuing.")]
    private static partial void LogMetricsSendFailed(ILogger logger, Exception ex);

    /// <summary>
    /// The F0 format rounds the interval to whole seconds, so 300.4 is logged as "300s".
    /// </summary>
    [LoggerMessage(
        EventId = 6,
        Level   = LogLevel.Debug,
        Message = "Metrics summary sent for interval {IntervalSeconds:F0}s.")]
    private static partial void LogMetricsSummarySent(ILogger logger, double intervalSeconds);
}
