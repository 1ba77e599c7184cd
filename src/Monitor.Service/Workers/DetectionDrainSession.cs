using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Extensions.Logging;
using Monitor.Abstraction;
using Monitor.Abstraction.Providers;
using Monitor.Abstraction.Queue;
using Monitor.Services;
using Monitor.Telemetry;
using Monitor.Telemetry.D2C;

namespace Monitor.Workers;

/// <summary>
/// Drains the persistent queue then the in-memory detection buffer while the provided
/// <see cref="IDeviceClient"/> is healthy. Returns <c>true</c> when the session ends due to a
/// transient send failure (caller should reconnect); returns <c>false</c> on normal
/// cancellation-driven stop.
/// </summary>
/// <remarks>
/// <para>
/// Owned by <see cref="TelemetryWorker"/> and constructed fresh for each new
/// <see cref="IDeviceClient"/> session, making the supervisor the single authority on
/// connection health and reconnect timing.
/// </para>
/// <para>
/// Per-send failures carrying a non-transient <see cref="IotHubException"/> (the SDK stamps
/// <c>ExecutionStatus.InvalidJwtToken</c> on bad/expired credentials) call
/// <see cref="IDeviceProvisioner.Invalidate"/> so the next supervisor cycle forces a re-mint via
/// the cached client.
/// </para>
/// </remarks>
internal sealed partial class DetectionDrainSession(
    IPersistentQueueIngestBuffer ingestBuffer,
    IAlertQueue alertQueue,
    IDeviceProvisioner deviceProvisioner,
    IPseudonymIdProvider pseudonymIdProvider,
    ScannerMetrics metrics,
    ILogger<DetectionDrainSession> logger) : IDetectionDrainSession
{
    /// <summary>
    /// Maximum number of detection payloads held in memory when a send fails and the persistent
    /// queue is unavailable. On overflow the oldest entry is dropped and a warning is logged.
    /// Also used as the batch size when peeking the persistent queue.
    /// </summary>
    private const int MaxUnsavedAlerts = 100;

    /// <summary>
    /// Outcome of a single per-send attempt within a drain loop.
    /// </summary>
    private enum SendOutcome { Continue, Reconnect }

    /// <summary>
    /// In-memory buffer for detection payloads that could not be persisted to <see cref="IAlertQueue"/>.
    /// Bounded to <see cref="MaxUnsavedAlerts"/>; the oldest entry is dropped when full.
    /// Owned per-session — reconstructed on each supervisor cycle — so no cross-session
    /// thread-safety concerns arise.
    /// </summary>
    private readonly Queue<QueuedAlert> _unsavedAlerts = new();

    /// <summary>
    /// Drains persisted queue entries and in-memory detection payloads through
    /// <paramref name="deviceClient"/>, acknowledging on success and evicting on failure.
    /// </summary>
    /// <param name="deviceClient">Connected Azure Device Client to send on.</param>
    /// <param name="ct">Cancellation token from the supervisor — cancelled on service host
    /// shutdown or external stop, causing the session to return <c>false</c>.</param>
    /// <returns>
    /// <c>true</c> when a send failed with a transient error, signalling the supervisor to
    /// reconnect; <c>false</c> on normal cancellation.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="deviceClient"/> is null.</exception>
    public async Task<bool> DrainAsync(IDeviceClient deviceClient, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(deviceClient);

        try
        {
            // Snapshot the ingest reader so a concurrent pipeline session calling
            // IPersistentQueueIngestBuffer.RecreateChannel() cannot replace the channel
            // under this session's read loop. The drain session's lifetime matches the
            // supervisor's IoT Hub connection — a new DrainAsync call happens after each
            // reconnect — so capturing per-session is correct and harmless.
            var ingestReader = ingestBuffer.Reader;

            // Replay any queue entries that failed to send in a prior session.
            // PeekBatch reads without deleting so entries aren't lost if the session crashes
            // before they are re-sent (accepted at-least-once semantics).
            var failedQueueKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Moves payloads held in memory into the persistent queue, oldest first. Peek comes
            // before Dequeue, so a payload whose enqueue throws stays held. On IOException the
            // rest wait, and draining still goes on.
            while (_unsavedAlerts.TryPeek(out var held))
            {
                try
                {
                    alertQueue.Enqueue(held);
                    _unsavedAlerts.Dequeue();
                }
                catch (IOException)
                {
                    LogUnsavedAlertsReplaySkipped(logger);
                    break;
                }
            }

            // Batches hold MaxUnsavedAlerts (100) entries. Sent and acknowledged entries leave the
            // queue, so each peek returns what is still pending, including keys in
            // failedQueueKeys.
            var batch = alertQueue.PeekBatch(MaxUnsavedAlerts);
            while (batch.Count > 0)
            {
                bool hadReplayEntries = false;
                foreach (var (entry, queueKey) in batch)
                {
                    // An entry that was sent but not acknowledged would come back in every peek.
                    // Skipping it keeps it from being resent in this session.
                    if (failedQueueKeys.Contains(queueKey))
                    {
                        LogQueueEntryPreviouslyFailed(logger, queueKey);
                        continue;
                    }

                    // Also set for corrupt and empty entries: they are acknowledged, so the next
                    // peek still moves on.
                    hadReplayEntries = true;

                    // Guard against corrupt or schema-migrated backlogs. A bad entry is
                    // discarded immediately — retrying it on every cycle would cause
                    // infinite reconnect loops and unbounded failedQueueKeys growth.
                    D2cEnvelope? replayEnvelope;
                    try
                    {
                        // Returns null for a JSON null literal instead of throwing; the empty
                        // check below handles that case.
                        replayEnvelope = JsonSerializer.Deserialize(entry.PayloadJson, TelemetryJsonContext.Default.D2cEnvelope);
                    }
                    catch (JsonException ex)
                    {
                        metrics.Error("queue.entry.corrupt");
                        LogQueueEntryCorrupt(logger, ex);
                        try
                        {
                            alertQueue.Acknowledge(queueKey);
                        }
                        catch (Exception corruptAckEx) when (corruptAckEx is not OperationCanceledException)
                        {
                            metrics.Error("queue.acknowledge");
                            LogQueueAcknowledgeFailed(logger, corruptAckEx);
                            // If acknowledging a corrupt entry fails, it is skipped for the rest
                            // of this session rather than parsed again.
                            failedQueueKeys.Add(queueKey);
                        }
                        continue;
                    }

                    var events = replayEnvelope?.Events;
                    // A null envelope, or one without events, has nothing to send. It is
                    // acknowledged and dropped like a corrupt entry.
                    if (events is not { Count: > 0 })
                    {
                        metrics.Error("queue.entry.empty");
                        try
                        {
                            alertQueue.Acknowledge(queueKey);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            metrics.Error("queue.acknowledge");
                            LogQueueAcknowledgeFailed(logger, ex);
                            failedQueueKeys.Add(queueKey);
                        }
                        continue;
                    }

                    // The message property uses only the first event's SHA1. A missing one is sent
                    // as empty, and the entry itself still goes out.
                    var sha1 = events[0].File.Sha1;
                    if (string.IsNullOrWhiteSpace(sha1))
                    {
                        metrics.Error("queue.entry.invalid");
                        sha1 = string.Empty;
                    }

                    var outcome = await TrySendAndAcknowledge(deviceClient, entry, sha1, queueKey, ct).ConfigureAwait(false);
                    // The entry is left unacknowledged, so it stays in the queue for the next
                    // session.
                    if (outcome == SendOutcome.Reconnect) return true;

                    // Sent: an entry whose acknowledge failed is left for a later session, not resent in this one.
                    failedQueueKeys.Add(queueKey);
                }

                // A batch holding only skipped keys means no progress; without this break it could
                // be peeked again endlessly. Entries beyond such a batch wait for a later session.
                if (!hadReplayEntries) break;

                batch = alertQueue.PeekBatch(MaxUnsavedAlerts);
            }

            while (true)
            {
                // Returns false once the ingest channel is completed, which ends the session with
                // false. Cancellation throws and is caught below.
                if (!await ingestReader.WaitToReadAsync(ct).ConfigureAwait(false)) break;

                // Group by SHA1 so all paths of one detection that arrive in the same
                // channel read are aggregated into a single envelope and sent once.
                StringComparer comparer = StringComparer.OrdinalIgnoreCase;
                var buffer = new List<DetectionPayload>();
                while (ingestReader.TryRead(out var payload)) buffer.Add(payload);

                if (buffer.Count != 0)
                {
                    // Keys compare case-insensitively, so hashes cased differently share one
                    // group. Groups keep the order in which their first payload arrived.
                    var groupedBatch = buffer.GroupBy(
                        p => p.File.Sha1,
                        comparer).ToArray();

                    for (var groupIndex = 0; groupIndex < groupedBatch.Length; groupIndex++)
                    {
                        var group = groupedBatch[groupIndex];
                        var aggregated = group.ToArray().ToD2cEnvelope();
                        // Persisted before sending, so a crash after the send leaves the entry to
                        // be resent, which gives at-least-once delivery.
                        var queued = new QueuedAlert
                        {
                            Id = Guid.NewGuid(),
                            PayloadJson = JsonSerializer.Serialize(aggregated, TelemetryJsonContext.Default.D2cEnvelope),
                            EnqueuedAt = DateTimeOffset.UtcNow,
                        };
                        string? queueKey;
                        try
                        {
                            // Only IOException falls back to an unpersisted send; any other
                            // exception leaves DrainAsync.
                            queueKey = alertQueue.Enqueue(queued);
                        }
                        catch (IOException ex)
                        {
                            LogQueuePersistenceFailed(logger, ex);
                            queueKey = null;
                        }

                        var outcome = await TrySendAndAcknowledge(deviceClient, queued, group.Key, queueKey, ct).ConfigureAwait(false);

                        // Only an unpersisted group that failed to send is held in memory; a
                        // persisted one stays in the queue. When the buffer is full, the oldest is
                        // dropped: at 100 held, one goes and one comes, leaving 100.
                        if (queueKey is null && outcome == SendOutcome.Reconnect)
                        {
                            if (_unsavedAlerts.Count >= MaxUnsavedAlerts)
                            {
                                _unsavedAlerts.Dequeue();
                                metrics.Error("detection.lost");
                                LogDetectionLost(logger);
                            }
                            _unsavedAlerts.Enqueue(queued);
                        }

                        if (outcome == SendOutcome.Reconnect)
                        {
                            // Groups after the failed one were already read from the channel and
                            // would otherwise be lost.
                            PersistRemainingGroups(groupedBatch, groupIndex + 1);
                            return true;
                        }

                        // Ingest payloads are acknowledged only after their group's send returned
                        // Continue, which includes sends whose queue acknowledge failed.
                        foreach (var payload in group)
                        {
                            ingestBuffer.Acknowledge(payload);
                            LogDetectionPayloadSent(logger, payload.File.Path);
                        }
                    }
                }
            }

            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal stop (host shutdown or supervisor BackoffAsync() cancellation)
            // — the [iot-hub] status line is emitted by the supervisor when it observes the
            // cancellation, so we just exit cleanly.
            return false;
        }
    }

    /// <summary>
    /// Persists all groups from <paramref name="groups"/> starting at <paramref name="startIndex"/>
    /// to the queue and in-memory buffer. Called before returning <c>true</c> (reconnect) so that
    /// detections already read from the channel are not dropped when the session ends.
    /// </summary>
    private void PersistRemainingGroups(IGrouping<string, DetectionPayload>[] groups, int startIndex)
    {
        // Same fallback as the send path: the queue first, then the memory buffer with drop-oldest
        // when the queue throws IOException.
        for (var i = startIndex; i < groups.Length; i++)
        {
            var aggregated = groups[i].ToArray().ToD2cEnvelope();
            var queued = new QueuedAlert
            {
                Id = Guid.NewGuid(),
                PayloadJson = JsonSerializer.Serialize(aggregated, TelemetryJsonContext.Default.D2cEnvelope),
                EnqueuedAt = DateTimeOffset.UtcNow,
            };
            try
            {
                alertQueue.Enqueue(queued);
            }
            catch (IOException ex)
            {
                LogQueuePersistenceFailed(logger, ex);
                if (_unsavedAlerts.Count >= MaxUnsavedAlerts)
                {
                    _unsavedAlerts.Dequeue();
                    metrics.Error("detection.lost");
                    LogDetectionLost(logger);
                }
                _unsavedAlerts.Enqueue(queued);
            }
        }
    }

    /// <summary>
    /// Sends a single detection envelope to IoT Hub, then acknowledges it when
    /// <paramref name="queueKey"/> is non-null (persisted durably before the send attempt).
    /// </summary>
    /// <param name="deviceClient">Active Azure Device Client.</param>
    /// <param name="entry">Queued alert payload to transmit.</param>
    /// <param name="sha1">SHA1 used for the <c>sha1</c> message property.</param>
    /// <param name="queueKey">
    /// Key returned by <see cref="IAlertQueue.Enqueue"/>, or <c>null</c> when the enqueue
    /// failed (best-effort send without durability guarantee).
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>
    /// <see cref="SendOutcome.Reconnect"/> on auth or transient transport failure — the caller
    /// must reconnect. <see cref="SendOutcome.Continue"/> on success.
    /// </returns>
    private async Task<SendOutcome> TrySendAndAcknowledge(
        IDeviceClient deviceClient,
        QueuedAlert entry,
        string sha1,
        string? queueKey,
        CancellationToken ct)
    {
        try
        {
            // The body is the stored JSON encoded as UTF-8, matching ContentEncoding.
            using var message = new Message(Encoding.UTF8.GetBytes(entry.PayloadJson))
            {
                ContentType = "application/json",
                ContentEncoding = "utf-8",
            };
            message.Properties["schemaVersion"] = "1";
            message.Properties["type"] = "detection";
            // Lowercased so the property is the same however the hash was cased in the payload.
            message.Properties["sha1"] = sha1.ToLowerInvariant();
            // Sent as empty rather than left out when no pseudonym id is available.
            message.Properties["pseudonymId"] = pseudonymIdProvider.PseudonymId ?? string.Empty;
            // Cancellation is not caught in this method. It reaches the handler in DrainAsync,
            // which ends the session with false.
            await deviceClient.SendEventAsync(message, ct).ConfigureAwait(false);
            metrics.TelemetrySent();
        }
        catch (IotHubException ex) when (!ex.IsTransient)
        {
            // Auth fault (bad/expired credentials) — invalidate the cached client so the
            // next supervisor cycle forces a re-mint via the provisioner, then reconnect.
            deviceProvisioner.Invalidate();
            LogSendDetectionAuthFailed(logger, ex.Message);
            metrics.TelemetryFailed();
            return SendOutcome.Reconnect;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Transport error — the queue still owns the payload, so reconnect
            // and let unacknowledged entries be retried with the next healthy session.
            metrics.TelemetryFailed();
            LogSendDetectionFailed(logger, ex);
            return SendOutcome.Reconnect;
        }

        // A null key means the payload was never persisted, so there is nothing to delete.
        if (queueKey is not null)
        {
            try
            {
                alertQueue.Acknowledge(queueKey);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Acknowledge failure — the device-bound send already happened, but the
                // queue still owns the entry and it may be retried on next reconnect.
                // Log loudly rather than evicting (we cannot un-send) and let the
                // at-least-once contract absorb the retry.
                metrics.Error("queue.acknowledge");
                LogQueueAcknowledgeFailed(logger, ex);
            }
        }

        // Returned even when the acknowledge failed, because the send itself succeeded.
        return SendOutcome.Continue;
    }

    /// <summary>Logs a successfully transmitted detection payload.</summary>
    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "Detection payload sent for {FilePath}.")]
    private static partial void LogDetectionPayloadSent(ILogger logger, string filePath);

    /// <summary>Logs a failure while transmitting a detection payload.</summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="ex">The exception.</param>
    [LoggerMessage(EventId = 2, Level = LogLevel.Warning, Message = "Failed to send detection payload.")]
    private static partial void LogSendDetectionFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "IoT Hub detection send failed with auth error — reconnecting: {Reason}")]
    private static partial void LogSendDetectionAuthFailed(ILogger logger, string reason);

    [LoggerMessage(EventId = 9, Level = LogLevel.Warning, Message = "Unsaved-alerts replay skipped — queue storage unavailable; will retry next cycle.")]
    private static partial void LogUnsavedAlertsReplaySkipped(ILogger logger);

    [LoggerMessage(EventId = 14, Level = LogLevel.Warning, Message = "Queue persistence failed for detection — attempting best-effort send without durability guarantee.")]
    private static partial void LogQueuePersistenceFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 15, Level = LogLevel.Error, Message = "Failed to delete acknowledged queue entry — entry may be re-sent on next reconnect.")]
    private static partial void LogQueueAcknowledgeFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 18, Level = LogLevel.Debug, Message = "Skipping previously failed queue entry {QueueKey}.")]
    private static partial void LogQueueEntryPreviouslyFailed(ILogger logger, string queueKey);

    [LoggerMessage(EventId = 16, Level = LogLevel.Error, Message = "Detection lost — unsaved alert buffer full and IoT Hub unavailable")]
    private static partial void LogDetectionLost(ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Corrupt queue entry discarded — JSON deserialization failed.")]
    private static partial void LogQueueEntryCorrupt(ILogger logger, Exception ex);
}
