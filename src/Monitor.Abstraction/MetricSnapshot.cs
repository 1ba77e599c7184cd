/*
 * Immutable carrier of one reporting period's process and pipeline readings. Every property is
 * required and init-only, so a caller must supply all values in a single object initializer and
 * can derive variants only through a with-expression. Being a record, two snapshots compare equal
 * when every property matches.
 */
namespace Monitor.Abstraction;

/// <summary>
/// Point-in-time snapshot of all monitor telemetry counters.
/// </summary>
public sealed record MetricSnapshot
{
    /// <summary>
    /// The type does not check DateTime.Kind, or that this start precedes PeriodEndUtc; the Utc
    /// suffix is a rule the producer must keep.
    /// </summary>
    public required DateTime PeriodStartUtc { get; init; }

    public required DateTime PeriodEndUtc { get; init; }

    /// <summary>
    /// Stored apart from the two timestamps; nothing here ties it to their difference or checks it
    /// against them.
    /// </summary>
    public required double IntervalSeconds { get; init; }

    public required long WorkingSetBytes { get; init; }

    public required long PrivateMemoryBytes { get; init; }

    /// <summary>
    /// A double with no range check, so the record accepts whatever value the producer computed.
    /// </summary>
    public required double CpuPercent { get; init; }

    /// <summary>
    /// Counters are plain longs with no validation, so zero and negative values are accepted as
    /// given.
    /// </summary>
    public required long TraceEventsRaw { get; init; }

    public required long TraceEventsReceived { get; init; }

    public required long TraceChannelDropped { get; init; }

    public required long TraceSession0Filtered { get; init; }

    public required long TraceSession0Dropped { get; init; }

    public required long TraceDedupFiltered { get; init; }

    public required long SetInfoCacheMisses { get; init; }

    public required long PathCacheHits { get; init; }

    public required long PathCacheMisses { get; init; }

    public required long PathCacheEvictions { get; init; }

    public required long ProcCacheHits { get; init; }

    public required long ProcCacheMisses { get; init; }

    public required long ProcCacheEvictions { get; init; }

    public required long DetectFilesOpened { get; init; }

    public required long DetectFileOpenNull { get; init; }

    public required long DetectSizeFilteredSmall { get; init; }

    public required long DetectSizeFilteredLarge { get; init; }

    public required long DetectMagicMatched { get; init; }

    public required long DetectFilesTypeUnsupported { get; init; }

    public required long DetectDirectoryFiltered { get; init; }

    public required long DetectPipelineDropped { get; init; }

    public required long PathNormalizationSkipped { get; init; }

    public required long HashFilesHashed { get; init; }

    public required long HashBytesProcessed { get; init; }

    public required long HashPrefilterPassed { get; init; }

    public required long HashPrefilterRejected { get; init; }

    public required long TelemetrySent { get; init; }

    public required long TelemetryFailed { get; init; }

    public required long Errors { get; init; }

    public required long QueueWritesFailed { get; init; }

    public required long QueueEntriesCorrupt { get; init; }

    public required long QueueFilesCorrupt { get; init; }

    public required long QueueEntriesEvicted { get; init; }

    public required long QueueEvictionFailed { get; init; }
}
