using System.Text.Json.Serialization;

namespace Monitor.Telemetry;

/// <summary>
/// DTO for D2C metrics summary payloads. Properties are init-only so the
/// source generator sets them as member initializers when deserializing.
/// </summary>
public record MetricsSummaryPayload
{
    [JsonPropertyName("agentVersion")]                 public string AgentVersion { get; init; }
    [JsonPropertyName("os")]                           public string Os { get; init; }
    [JsonPropertyName("osVersion")]                    public string OsVersion { get; init; }
    [JsonPropertyName("periodStartUtc")]               public DateTime PeriodStartUtc { get; init; }
    [JsonPropertyName("periodEndUtc")]                 public DateTime PeriodEndUtc { get; init; }
    [JsonPropertyName("intervalSeconds")]              public double IntervalSeconds { get; init; }
    [JsonPropertyName("workingSetBytes")]              public long WorkingSetBytes { get; init; }
    [JsonPropertyName("privateMemoryBytes")]           public long PrivateMemoryBytes { get; init; }
    [JsonPropertyName("cpuPercent")]                   public double CpuPercent { get; init; }
    [JsonPropertyName("traceEventsRaw")]               public long TraceEventsRaw { get; init; }
    [JsonPropertyName("traceEventsReceived")]          public long TraceEventsReceived { get; init; }
    [JsonPropertyName("traceChannelDropped")]          public long TraceChannelDropped { get; init; }
    [JsonPropertyName("traceDedupFiltered")]           public long TraceDedupFiltered { get; init; }
    [JsonPropertyName("pathCacheHits")]                public long PathCacheHits { get; init; }
    [JsonPropertyName("pathCacheMisses")]              public long PathCacheMisses { get; init; }
    [JsonPropertyName("pathCacheEvictions")]           public long PathCacheEvictions { get; init; }
    [JsonPropertyName("detectFilesOpened")]            public long DetectFilesOpened { get; init; }
    [JsonPropertyName("detectFileOpenNull")]           public long DetectFileOpenNull { get; init; }
    [JsonPropertyName("detectSizeFilteredSmall")]      public long DetectSizeFilteredSmall { get; init; }
    [JsonPropertyName("detectSizeFilteredLarge")]      public long DetectSizeFilteredLarge { get; init; }
    [JsonPropertyName("detectMagicMatched")]           public long DetectMagicMatched { get; init; }
    [JsonPropertyName("hashFilesHashed")]              public long HashFilesHashed { get; init; }
    [JsonPropertyName("hashBytesProcessed")]           public long HashBytesProcessed { get; init; }
    [JsonPropertyName("hashPrefilterPassed")]          public long HashPrefilterPassed { get; init; }
    [JsonPropertyName("hashPrefilterRejected")]        public long HashPrefilterRejected { get; init; }
    [JsonPropertyName("telemetrySent")]                public long TelemetrySent { get; init; }
    [JsonPropertyName("telemetryFailed")]              public long TelemetryFailed { get; init; }
    [JsonPropertyName("errors")]                       public long Errors { get; init; }
    [JsonPropertyName("queueWritesFailed")]            public long QueueWritesFailed { get; init; }
    [JsonPropertyName("queueFilesCorrupt")]            public long QueueFilesCorrupt { get; init; }
    [JsonPropertyName("queueEntriesCorrupt")]          public long QueueEntriesCorrupt { get; init; }
    [JsonPropertyName("queueEntriesEvicted")]          public long QueueEntriesEvicted { get; init; }
}
