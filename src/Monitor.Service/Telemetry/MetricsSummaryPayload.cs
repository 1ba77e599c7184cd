/*
 * Holds one summary window of service counters as a sealed record whose properties are all
 * required and init-only, so every value must be set in a single object initializer and none can
 * change afterwards. Being a record, two summaries with equal values compare as equal.
 */
using System;
using System.Collections.Generic;

namespace Monitor.Telemetry;

/// <summary>
/// Adding a required property here makes every existing construction site fail to compile until it
/// sets the new value.
/// </summary>
internal sealed record MetricsSummaryPayload
{
    // ── Identification ──────────────────────────────────────────────
    public required string AgentVersion { get; init; }

    public required string Os { get; init; }

    public required string OsVersion { get; init; }

    // ── Summary window ──────────────────────────────────────────────
    public required DateTime PeriodStartUtc { get; init; }

    /// <summary>
    /// The record does not check that this follows PeriodStartUtc or that either DateTime has Utc
    /// kind; callers supply both as given.
    /// </summary>
    public required DateTime PeriodEndUtc { get; init; }

    /// <summary>
    /// Stored separately from the two timestamps and not derived from them, so the caller keeps it
    /// consistent with them; for example, a 60-second window gives 60.0.
    /// </summary>
    public required double IntervalSeconds { get; init; }

    // ── Process health ──────────────────────────────────────────────
    public required long WorkingSetBytes { get; init; }

    public required long PrivateMemoryBytes { get; init; }

    /// <summary>
    /// A double with no range applied by this record.
    /// </summary>
    public required double CpuPercent { get; init; }

    // ── Trace event counters ────────────────────────────────────────
    public required long TraceEventsRaw { get; init; }

    public required long TraceEventsReceived { get; init; }

    public required long TraceChannelDropped { get; init; }

    public required long TraceDedupFiltered { get; init; }

    // ── Cache counters ──────────────────────────────────────────────
    public required long PathCacheHits { get; init; }

    public required long PathCacheMisses { get; init; }

    public required long PathCacheEvictions { get; init; }

    // ── Detection pipeline counters ─────────────────────────────────
    public required long DetectFilesOpened { get; init; }

    public required long DetectFileOpenNull { get; init; }

    public required long DetectSizeFilteredSmall { get; init; }

    public required long DetectSizeFilteredLarge { get; init; }

    public required long DetectMagicMatched { get; init; }

    // ── Hash pipeline counters ──────────────────────────────────────
    public required long HashFilesHashed { get; init; }

    public required long HashBytesProcessed { get; init; }

    public required long HashPrefilterPassed { get; init; }

    public required long HashPrefilterRejected { get; init; }

    // ── Telemetry delivery ──────────────────────────────────────────
    public required long TelemetrySent { get; init; }

    public required long TelemetryFailed { get; init; }

    // ── Aggregate error counter ─────────────────────────────────────
    public required long Errors { get; init; }

    // ── Queue store flags ───────────────────────────────────────────
    public required long QueueWritesFailed { get; init; }

    public required long QueueFilesCorrupt { get; init; }

    public required long QueueEntriesCorrupt { get; init; }

    public required long QueueEntriesEvicted { get; init; }
}
