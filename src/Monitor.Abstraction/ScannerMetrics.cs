/*
 * Counts monitor pipeline events in two places at once. Each public recording method adds to an
 * OpenTelemetry instrument on a meter from the injected IMeterFactory, and also bumps a matching
 * long field with Interlocked. The instruments feed whatever listens on the meter. The long fields
 * let SnapshotAndReset read and zero the totals for one period and package them with process
 * memory and CPU use into a MetricSnapshot. The constructor creates every instrument and takes the
 * CPU baseline before any recording call, and each snapshot moves that baseline forward, so every
 * snapshot covers the time since the previous one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Threading;
using Monitor.Abstraction.Models;

namespace Monitor.Abstraction;

/// <summary>
/// Captures OpenTelemetry metrics for the monitor and produces summary snapshots
/// for periodic IoT Hub telemetry.
/// </summary>
public sealed class ScannerMetrics
{
    /// <summary>
    /// The name the meter is created under. OpenTelemetry listeners pick instruments by meter name,
    /// so changing it changes what they collect.
    /// </summary>
    internal const string MeterName = "Monitor";

    /// <summary>
    /// Each instrument field starts as null! and is assigned by one of the Create* helpers that the
    /// constructor calls. The recording methods use these fields without null checks, so they rely
    /// on construction having finished.
    /// </summary>
    private Counter<long> _traceEventsRaw = null!;
    private Counter<long> _traceEventsReceived = null!;
    private Counter<long> _traceChannelDropped = null!;
    private Counter<long> _traceSession0Filtered = null!;
    private Counter<long> _traceSession0Dropped = null!;
    private Counter<long> _setInfoCacheMisses = null!;
    private Counter<long> _traceDedupFiltered = null!;
    private Counter<long> _pathCacheHits = null!;
    private Counter<long> _pathCacheMisses = null!;
    private Counter<long> _pathCacheEvictions = null!;
    private Counter<long> _procCacheHits = null!;
    private Counter<long> _procCacheMisses = null!;
    private Counter<long> _procCacheEvictions = null!;
    private Counter<long> _detectFilesOpened = null!;
    private Counter<long> _detectFileOpenNull = null!;
    private Counter<long> _detectSizeFilteredSmall = null!;
    private Counter<long> _detectSizeFilteredLarge = null!;
    private Counter<long> _detectMagicMatched = null!;
    private Counter<long> _detectFilesTypeUnsupported = null!;
    private Counter<long> _detectDirectoryFiltered = null!;
    private Counter<long> _detectPipelineDropped = null!;
    private Counter<long> _pathNormalizationSkipped = null!;
    private Counter<long> _hashFilesHashed = null!;
    private Counter<long> _hashBytesProcessed = null!;
    /// <summary>
    /// Unlike the counters, this histogram has no shadow field. Hash durations reach OpenTelemetry
    /// listeners only and never appear in a MetricSnapshot.
    /// </summary>
    private Histogram<double> _hashDuration = null!;
    private Counter<long> _hashPrefilterPassed = null!;
    private Counter<long> _hashPrefilterRejected = null!;
    private Counter<long> _telemetrySent = null!;
    private Counter<long> _telemetryFailed = null!;
    private Counter<long> _errors = null!;

    /// <summary>
    /// The queue instruments pair one-to-one with the _shadowQueue* fields below; _queueFileCorrupt
    /// pairs with _shadowQueueFilesCorrupt.
    /// </summary>
    private Counter<long> _queueWritesFailed = null!;
    private Counter<long> _queueEntriesCorrupt = null!;
    private Counter<long> _queueFileCorrupt = null!;
    private Counter<long> _queueEntriesEvicted = null!;
    private Counter<long> _queueEvictionFailed = null!;

    // Shadow counters — atomic mirrors of OTEL counters, for snapshot reading.
    // OTEL increments occur simultaneously so OTEL exporters also receive the data.
    private long _shadowTraceEventsRaw;
    private long _shadowTraceEventsReceived;
    private long _shadowTraceChannelDropped;
    private long _shadowTraceSession0Filtered;
    private long _shadowTraceSession0Dropped;
    private long _shadowTraceDedupFiltered;
    private long _shadowSetInfoCacheMisses;

    private long _shadowPathCacheHits;
    private long _shadowPathCacheMisses;
    private long _shadowPathCacheEvictions;
    private long _shadowProcCacheHits;
    private long _shadowProcCacheMisses;
    private long _shadowProcCacheEvictions;

    private long _shadowDetectFilesOpened;
    private long _shadowDetectFileOpenNull;
    private long _shadowDetectSizeFilteredSmall;
    private long _shadowDetectSizeFilteredLarge;
    private long _shadowDetectMagicMatched;
    private long _shadowDetectFilesTypeUnsupported;
    private long _shadowDetectDirectoryFiltered;
    private long _shadowDetectPipelineDropped;
    private long _shadowPathNormalizationSkipped;

    private long _shadowHashFilesHashed;
    /// <summary>
    /// Holds a sum of byte counts, not a file count. It grows by the byteCount passed to
    /// HashFileCompleted.
    /// </summary>
    private long _shadowHashBytesProcessed;
    private long _shadowHashPrefilterPassed;
    private long _shadowHashPrefilterRejected;

    private long _shadowTelemetrySent;
    private long _shadowTelemetryFailed;
    /// <summary>
    /// Counts all error categories together; the category tag given to the OpenTelemetry counter is
    /// not kept here.
    /// </summary>
    private long _shadowErrors;

    private long _shadowQueueWritesFailed;
    private long _shadowQueueEntriesCorrupt;
    private long _shadowQueueFilesCorrupt;
    private long _shadowQueueEntriesEvicted;
    private long _shadowQueueEvictionFailed;

    /// <summary>
    /// Start of the current snapshot period in UTC. It is set at construction and moved to the
    /// period end by each SnapshotAndReset.
    /// </summary>
    private DateTime _lastSnapshotTime;
    /// <summary>
    /// Process CPU time at the start of the period, in TimeSpan ticks of 100 ns, kept so the next
    /// snapshot can take the difference.
    /// </summary>
    private long _lastCpuTimeTicks;

    /// <summary>Initializes a new instance of <see cref="ScannerMetrics"/>.</summary>
    public ScannerMetrics(IMeterFactory meterFactory)
    {
        // One meter carries every instrument below, so all of them are published under MeterName.
        Meter meter = meterFactory.Create(MeterName);
        // Every Create* helper runs here, before the object can be used. Each helper assigns
        // distinct fields, so their order among themselves does not matter.
        CreateTraceCounters(meter);
        CreateTraceDedupCounters(meter);
        CreatePathCacheCounters(meter);
        CreateProcCacheCounters(meter);
        CreateDetectCounters(meter);
        CreateHashCounters(meter);
        CreateTelemetryAndErrorCounters(meter);
        CreateQueueCounters(meter);
        // Taken last, so the first snapshot period starts after the instruments exist and the
        // first CPU delta is measured from construction rather than from process start.
        InitCpuBaseline();
    }

    /// <summary>Reads a point-in-time snapshot of all metric counters and resets them to zero.</summary>
    /// <returns>A <see cref="MetricSnapshot"/> containing the counter values accumulated since the last snapshot.</returns>
    public MetricSnapshot SnapshotAndReset()
    {
        // The period starts at the previous snapshot's end, or at construction for the first call,
        // so consecutive snapshots follow each other without gaps or overlap.
        var periodStart = _lastSnapshotTime;
        var now = DateTime.UtcNow;
        // Based on DateTime.UtcNow, which follows the system clock. A clock change can make this
        // interval very small, zero or negative; the CPU calculation below treats zero and
        // negative as 0 %.
        double intervalSeconds = (now - periodStart).TotalSeconds;

        // The shadow counters are read atomically and reset to zero.
        // An increment that lands immediately after the Exchange is counted
        // in the next snapshot.

        var (traceEventsRaw,
             traceEventsReceived,
             traceChannelDropped,
             traceSession0Filtered,
             traceSession0Dropped,
             traceDedupFiltered,
             setInfoCacheMisses) = ExchangeTraceShadows();

        // Deconstruction is positional. Each name here must follow the element order of the tuple
        // its Exchange helper returns. All elements are long, so a swapped pair would compile and
        // silently mislabel the values.
        var (pathCacheHits, pathCacheMisses, pathCacheEvictions) = ExchangePathCacheShadows();

        var (procCacheHits, procCacheMisses, procCacheEvictions) = ExchangeProcCacheShadows();

        // Each shadow is exchanged separately, so the set is not one atomic cut. An event recorded
        // in two counters can have its increments split across consecutive snapshots if a snapshot
        // runs between the two calls.
        var (detectFilesOpened,
             detectFileOpenNull,
             detectSizeFilteredSmall,
             detectSizeFilteredLarge,
             detectMagicMatched,
             detectFilesTypeUnsupported,
             detectDirectoryFiltered,
             detectPipelineDropped,
             pathNormalizationSkipped) = ExchangeDetectShadows();

        // Hash duration has no shadow, so this group yields four values while the OpenTelemetry
        // side has five instruments.
        var (hashFilesHashed,
             hashBytesProcessed,
             hashPrefilterPassed,
             hashPrefilterRejected) = ExchangeHashShadows();

        // Errors arrive here as one total, with no per-category split.
        var (telemetrySent, telemetryFailed, errors) = ExchangeTelemetryAndErrorShadows();

        // This is the last group exchanged. Counter values are fixed before the process readings
        // below, so those readings come a moment after the counters.
        var (queueWritesFailed,
             queueEntriesCorrupt,
             queueFilesCorrupt,
             queueEntriesEvicted,
             queueEvictionFailed) = ExchangeQueueShadows();

        using Process process = Process.GetCurrentProcess();
        // Refresh discards any process information cached in the Process object, so the memory and
        // CPU values read next are current.
        process.Refresh();
        // Working set and private memory are absolute sizes at this instant. Every counter in the
        // snapshot is a per-period delta, but these are not.
        long workingSet = process.WorkingSet64;
        long privateMemory = process.PrivateMemorySize64;
        // TotalProcessorTime sums CPU time over all threads of the process. It can grow faster
        // than wall time on a multi-core machine, which is why the next step divides by the
        // processor count.
        long currentCpuTime = process.TotalProcessorTime.Ticks;
        long deltaCpu = currentCpuTime - _lastCpuTimeTicks;
        // Share of all cores used over the period, from 0 up to about 100. For example, 10 s
        // elapsed on 4 processors with 20,000,000 ticks (2 s) of CPU gives 20,000,000 / (10 × 4 ×
        // 10,000,000) × 100 = 5 %. The guard returns 0 when the interval is zero or negative,
        // which avoids dividing by zero.
        double cpuPercent = intervalSeconds > 0
            ? deltaCpu / (intervalSeconds * Environment.ProcessorCount * 10_000_000.0) * 100
            : 0;

        // The baseline moves only after both readings are taken, so the next period starts exactly
        // at this snapshot's end. These two fields are written without Interlocked, unlike the
        // shadows, and this method assumes one caller at a time.
        _lastSnapshotTime = now;
        _lastCpuTimeTicks = currentCpuTime;

        // Named arguments keep the forty values tied to the right parameters, since most of them
        // are long and positional slips would not be caught by the compiler.
        return BuildMetricSnapshot(
            periodStart: periodStart,
            now: now,
            intervalSeconds: intervalSeconds,
            workingSet: workingSet,
            privateMemory: privateMemory,
            cpuPercent: cpuPercent,
            traceEventsRaw: traceEventsRaw,
            traceEventsReceived: traceEventsReceived,
            traceChannelDropped: traceChannelDropped,
            traceSession0Filtered: traceSession0Filtered,
            traceSession0Dropped: traceSession0Dropped,
            traceDedupFiltered: traceDedupFiltered,
            setInfoCacheMisses: setInfoCacheMisses,
            pathCacheHits: pathCacheHits,
            pathCacheMisses: pathCacheMisses,
            pathCacheEvictions: pathCacheEvictions,
            procCacheHits: procCacheHits,
            procCacheMisses: procCacheMisses,
            procCacheEvictions: procCacheEvictions,
            detectFilesOpened: detectFilesOpened,
            detectFileOpenNull: detectFileOpenNull,
            detectSizeFilteredSmall: detectSizeFilteredSmall,
            detectSizeFilteredLarge: detectSizeFilteredLarge,
            detectMagicMatched: detectMagicMatched,
            detectFilesTypeUnsupported: detectFilesTypeUnsupported,
            detectDirectoryFiltered: detectDirectoryFiltered,
            detectPipelineDropped: detectPipelineDropped,
            pathNormalizationSkipped: pathNormalizationSkipped,
            hashFilesHashed: hashFilesHashed,
            hashBytesProcessed: hashBytesProcessed,
            hashPrefilterPassed: hashPrefilterPassed,
            hashPrefilterRejected: hashPrefilterRejected,
            telemetrySent: telemetrySent,
            telemetryFailed: telemetryFailed,
            errors: errors,
            queueWritesFailed: queueWritesFailed,
            queueEntriesCorrupt: queueEntriesCorrupt,
            queueFilesCorrupt: queueFilesCorrupt,
            queueEntriesEvicted: queueEntriesEvicted,
            queueEvictionFailed: queueEvictionFailed);
    }

    /// <summary>
    /// The instrument names are the series identifiers listeners see, so renaming one changes the
    /// published series. The descriptions are metadata only.
    /// </summary>
    private void CreateTraceCounters(Meter meter)
    {
        // Fed in batches through TraceEventsRawBatch rather than once per event.
        _traceEventsRaw = meter.CreateCounter<long>(
            "monitor.trace.events.raw", description: "Total raw trace callbacks (sampled, approximate)");
        _traceEventsReceived = meter.CreateCounter<long>(
            "monitor.trace.events.received", description: "Events that passed the opcode filter (Create + Close)");
        _traceChannelDropped = meter.CreateCounter<long>(
            "monitor.trace.channel.dropped", description: "Events lost because the processing channel was full (backpressure)");
        _traceSession0Filtered = meter.CreateCounter<long>(
            "monitor.trace.events.session0.filtered", description: "ETW events dropped because the process is in session 0 and not in the inclusion list");
        _traceSession0Dropped = meter.CreateCounter<long>(
            "monitor.trace.events.session0.dropped", description: "ETW events dropped because the process could not be resolved from the process cache");
        _setInfoCacheMisses = meter.CreateCounter<long>(
            "monitor.trace.setinfo_cache_miss", description: "ETW SetInformation events that could not resolve a live FileObject path");
    }

    /// <summary>
    /// Created in its own helper, but its shadow is exchanged with the trace group in
    /// ExchangeTraceShadows and reported alongside the other trace values.
    /// </summary>
    private void CreateTraceDedupCounters(Meter meter)
    {
        _traceDedupFiltered = meter.CreateCounter<long>(
            "monitor.trace.dedup.filtered", description: "Duplicate (processId, fileObject) pairs filtered before entering the channel");
    }

    /// <summary>
    /// Hits and misses come from separate calls, so a hit ratio for one period is hits / (hits +
    /// misses) taken from the same snapshot. Evictions are counted independently of both.
    /// </summary>
    private void CreatePathCacheCounters(Meter meter)
    {
        _pathCacheHits = meter.CreateCounter<long>(
            "monitor.trace.pathcache.hits", description: "Close events successfully resolved to a file path");
        _pathCacheMisses = meter.CreateCounter<long>(
            "monitor.trace.pathcache.misses", description: "Close events with no matching Create (expired or never seen)");
        _pathCacheEvictions = meter.CreateCounter<long>(
            "monitor.trace.pathcache.evictions", description: "Path cache slot collisions that overwrote a live entry");
    }

    /// <summary>
    /// These are the counters updated by TraceProcCacheHit, TraceProcCacheMiss and
    /// TraceProcCacheEviction.
    /// </summary>
    private void CreateProcCacheCounters(Meter meter)
    {
        _procCacheHits = meter.CreateCounter<long>(
            "monitor.trace.proccache.hits", description: "GetProcessInfo calls resolved from the process state cache");
        _procCacheMisses = meter.CreateCounter<long>(
            "monitor.trace.proccache.misses", description: "GetProcessInfo calls not found in cache — delegated to fallback provider");
        _procCacheEvictions = meter.CreateCounter<long>(
            "monitor.trace.proccache.evictions", description: "Process state cache entries removed due to grace period expiry, dead-process detection, or capacity pressure");
    }

    /// <summary>
    /// Nine detect-stage counters. Their shadows are exchanged together in ExchangeDetectShadows in
    /// the same order they are created here.
    /// </summary>
    private void CreateDetectCounters(Meter meter)
    {
        _detectFilesOpened = meter.CreateCounter<long>(
            "monitor.detect.files.opened", description: "Files successfully opened for magic-byte inspection");
        _detectFileOpenNull = meter.CreateCounter<long>(
            "monitor.detect.files.open.null", description: "File open attempts that returned null — file gone, access denied, or broken open path. On Windows, directory-filtered events (counted separately in directory_filtered) also increment this counter.");
        _detectSizeFilteredSmall = meter.CreateCounter<long>(
            "monitor.detect.files.filtered.too_small", description: "Files skipped because they are below the minimum size threshold");
        _detectSizeFilteredLarge = meter.CreateCounter<long>(
            "monitor.detect.files.filtered.too_large", description: "Files skipped because they exceed the maximum size threshold");
        _detectMagicMatched = meter.CreateCounter<long>(
            "monitor.detect.files.magic_matched", description: "Files whose magic bytes matched a known media type");
        _detectFilesTypeUnsupported = meter.CreateCounter<long>(
            "monitor.detect.files.type_unsupported", description: "Files skipped because the file handle does not support GetLength — named pipes, character devices");
        _detectDirectoryFiltered = meter.CreateCounter<long>(
            "monitor.detect.files.directory_filtered", description: "Paths short-circuited before CreateFileW because GetFileAttributesW identified them as directories");
        _detectPipelineDropped = meter.CreateCounter<long>(
            "monitor.detect.pipeline.dropped", description: "Files dropped by the detect-stage output channel because it was full");
        _pathNormalizationSkipped = meter.CreateCounter<long>(
            "monitor.detect.files.normalization_skipped", description: "Detection payloads skipped because path normalization returned null, empty, or whitespace");
    }

    /// <summary>
    /// The only helper that creates a histogram, and the only one giving units: "By" for bytes and
    /// "s" for seconds, the unit codes OpenTelemetry uses.
    /// </summary>
    private void CreateHashCounters(Meter meter)
    {
        _hashFilesHashed = meter.CreateCounter<long>(
            "monitor.hash.files.hashed", description: "Files fully hashed (SHA-1)");
        _hashBytesProcessed = meter.CreateCounter<long>(
            "monitor.hash.bytes", unit: "By", description: "Total bytes read for hashing");
        // Records one value per hashed file, in seconds, as passed to HashFileCompleted.
        _hashDuration = meter.CreateHistogram<double>(
            "monitor.hash.duration", unit: "s", description: "Wall-clock time to hash a single file");
        _hashPrefilterPassed = meter.CreateCounter<long>(
            "monitor.hash.prefilter.passed", description: "Hashes that passed the bloom filter (possible threat match)");
        _hashPrefilterRejected = meter.CreateCounter<long>(
            "monitor.hash.prefilter.rejected", description: "Hashes definitively rejected by the bloom filter (no match)");
    }

    /// <summary>
    /// Sent and failed are separate counters, so a period's delivery attempts are their sum.
    /// </summary>
    private void CreateTelemetryAndErrorCounters(Meter meter)
    {
        _telemetrySent = meter.CreateCounter<long>(
            "monitor.telemetry.sent", description: "Detection payloads successfully delivered to IoT Hub");
        _telemetryFailed = meter.CreateCounter<long>(
            "monitor.telemetry.failed", description: "Detection payloads that failed to deliver");
        // Recorded with an error.category tag in Error. Listeners can split it by category, while
        // the snapshot sees one total.
        _errors = meter.CreateCounter<long>(
            "monitor.errors", description: "Processing errors by category");
    }

    /// <summary>
    /// Called once, from the constructor. After that, SnapshotAndReset is what advances both
    /// baseline fields.
    /// </summary>
    private void InitCpuBaseline()
    {
        _lastSnapshotTime = DateTime.UtcNow;
        using Process process = Process.GetCurrentProcess();
        _lastCpuTimeTicks = process.TotalProcessorTime.Ticks;
    }

    /// <summary>
    /// Includes the dedup shadow even though its instrument comes from a separate helper, so all
    /// seven trace-side shadows are reset in one pass.
    /// </summary>
    private (long raw, long received, long channelDropped, long session0Filtered, long session0Dropped, long dedupFiltered, long setInfoCacheMisses) ExchangeTraceShadows()
    {
        // Interlocked.Exchange returns the old value and stores zero in one atomic step. An
        // increment cannot fall between the read and the reset and be lost; it is either returned
        // now or kept for the next call.
        long raw = Interlocked.Exchange(ref _shadowTraceEventsRaw, 0);
        long received = Interlocked.Exchange(ref _shadowTraceEventsReceived, 0);
        long channelDropped = Interlocked.Exchange(ref _shadowTraceChannelDropped, 0);
        long session0Filtered = Interlocked.Exchange(ref _shadowTraceSession0Filtered, 0);
        long session0Dropped = Interlocked.Exchange(ref _shadowTraceSession0Dropped, 0);
        long dedupFiltered = Interlocked.Exchange(ref _shadowTraceDedupFiltered, 0);
        long setInfoCacheMisses = Interlocked.Exchange(ref _shadowSetInfoCacheMisses, 0);
        return (raw, received, channelDropped, session0Filtered, session0Dropped, dedupFiltered, setInfoCacheMisses);
    }

    /// <summary>
    /// Returns the three path cache shadows in hits, misses, evictions order, each reset to zero as
    /// it is read.
    /// </summary>
    private (long hits, long misses, long evictions) ExchangePathCacheShadows()
    {
        long hits = Interlocked.Exchange(ref _shadowPathCacheHits, 0);
        long misses = Interlocked.Exchange(ref _shadowPathCacheMisses, 0);
        long evictions = Interlocked.Exchange(ref _shadowPathCacheEvictions, 0);
        return (hits, misses, evictions);
    }

    /// <summary>
    /// Same pattern as the path cache, applied to the proc cache shadows.
    /// </summary>
    private (long hits, long misses, long evictions) ExchangeProcCacheShadows()
    {
        long hits = Interlocked.Exchange(ref _shadowProcCacheHits, 0);
        long misses = Interlocked.Exchange(ref _shadowProcCacheMisses, 0);
        long evictions = Interlocked.Exchange(ref _shadowProcCacheEvictions, 0);
        return (hits, misses, evictions);
    }

    /// <summary>
    /// Element order here is what SnapshotAndReset deconstructs by position. Reordering the tuple
    /// without the caller would mislabel values.
    /// </summary>
    private (long filesOpened, long fileOpenNull, long sizeSmall, long sizeLarge, long magicMatched, long fileTypeUnsupported, long directoryFiltered, long pipelineDropped, long pathNormalizationSkipped) ExchangeDetectShadows()
    {
        long filesOpened = Interlocked.Exchange(ref _shadowDetectFilesOpened, 0);
        long fileOpenNull = Interlocked.Exchange(ref _shadowDetectFileOpenNull, 0);
        long sizeSmall = Interlocked.Exchange(ref _shadowDetectSizeFilteredSmall, 0);
        long sizeLarge = Interlocked.Exchange(ref _shadowDetectSizeFilteredLarge, 0);
        long magicMatched = Interlocked.Exchange(ref _shadowDetectMagicMatched, 0);
        long fileTypeUnsupported = Interlocked.Exchange(ref _shadowDetectFilesTypeUnsupported, 0);
        long directoryFiltered = Interlocked.Exchange(ref _shadowDetectDirectoryFiltered, 0);
        long pipelineDropped = Interlocked.Exchange(ref _shadowDetectPipelineDropped, 0);
        long pathNormalizationSkipped = Interlocked.Exchange(ref _shadowPathNormalizationSkipped, 0);
        return (filesOpened, fileOpenNull, sizeSmall, sizeLarge, magicMatched, fileTypeUnsupported, directoryFiltered, pipelineDropped, pathNormalizationSkipped);
    }

    /// <summary>
    /// Bytes are reset along with the file count, but in separate atomic steps. A HashFileCompleted
    /// running in between can put its count and its bytes in different snapshots.
    /// </summary>
    private (long filesHashed, long bytesProcessed, long prefilterPassed, long prefilterRejected) ExchangeHashShadows()
    {
        long filesHashed = Interlocked.Exchange(ref _shadowHashFilesHashed, 0);
        long bytesProcessed = Interlocked.Exchange(ref _shadowHashBytesProcessed, 0);
        long prefilterPassed = Interlocked.Exchange(ref _shadowHashPrefilterPassed, 0);
        long prefilterRejected = Interlocked.Exchange(ref _shadowHashPrefilterRejected, 0);
        return (filesHashed, bytesProcessed, prefilterPassed, prefilterRejected);
    }

    /// <summary>
    /// Telemetry outcomes and the error total are grouped only because they share a creation
    /// helper.
    /// </summary>
    private (long telemetrySent, long telemetryFailed, long errors) ExchangeTelemetryAndErrorShadows()
    {
        long telemetrySent = Interlocked.Exchange(ref _shadowTelemetrySent, 0);
        long telemetryFailed = Interlocked.Exchange(ref _shadowTelemetryFailed, 0);
        long errors = Interlocked.Exchange(ref _shadowErrors, 0);
        return (telemetrySent, telemetryFailed, errors);
    }

    /// <summary>
    /// The fourth element comes from _shadowQueueFilesCorrupt, whose name differs from its
    /// instrument _queueFileCorrupt.
    /// </summary>
    private (long writesFailed, long entriesCorrupt, long filesCorrupt, long entriesEvicted, long evictionFailed) ExchangeQueueShadows()
    {
        long writesFailed = Interlocked.Exchange(ref _shadowQueueWritesFailed, 0);
        long entriesCorrupt = Interlocked.Exchange(ref _shadowQueueEntriesCorrupt, 0);
        long filesCorrupt = Interlocked.Exchange(ref _shadowQueueFilesCorrupt, 0);
        long entriesEvicted = Interlocked.Exchange(ref _shadowQueueEntriesEvicted, 0);
        long evictionFailed = Interlocked.Exchange(ref _shadowQueueEvictionFailed, 0);
        return (writesFailed, entriesCorrupt, filesCorrupt, entriesEvicted, evictionFailed);
    }

    /// <summary>
    /// Copies each argument into the matching MetricSnapshot property with no conversion. Any
    /// derived figure, such as cpuPercent, must already be computed by the caller.
    /// </summary>
    private static MetricSnapshot BuildMetricSnapshot(
        DateTime periodStart, DateTime now, double intervalSeconds, long workingSet, long privateMemory,
        double cpuPercent, long traceEventsRaw, long traceEventsReceived, long traceChannelDropped,
        long traceSession0Filtered, long traceSession0Dropped, long traceDedupFiltered, long setInfoCacheMisses,
        long pathCacheHits, long pathCacheMisses, long pathCacheEvictions, long procCacheHits,
        long procCacheMisses, long procCacheEvictions, long detectFilesOpened, long detectFileOpenNull,
        long detectSizeFilteredSmall, long detectSizeFilteredLarge, long detectMagicMatched,
        long detectFilesTypeUnsupported, long detectDirectoryFiltered, long detectPipelineDropped, long pathNormalizationSkipped,
        long hashFilesHashed, long hashBytesProcessed, long hashPrefilterPassed,
        long hashPrefilterRejected, long telemetrySent, long telemetryFailed,
        long errors, long queueWritesFailed, long queueEntriesCorrupt, long queueFilesCorrupt,
        long queueEntriesEvicted, long queueEvictionFailed)
    {
        return new MetricSnapshot
        {
            PeriodStartUtc = periodStart,
            PeriodEndUtc = now,
            IntervalSeconds = intervalSeconds,
            WorkingSetBytes = workingSet,
            PrivateMemoryBytes = privateMemory,
            CpuPercent = cpuPercent,
            TraceEventsRaw = traceEventsRaw,
            TraceEventsReceived = traceEventsReceived,
            TraceChannelDropped = traceChannelDropped,
            TraceSession0Filtered = traceSession0Filtered,
            TraceSession0Dropped = traceSession0Dropped,
            TraceDedupFiltered = traceDedupFiltered,
            SetInfoCacheMisses = setInfoCacheMisses,
            PathCacheHits = pathCacheHits,
            PathCacheMisses = pathCacheMisses,
            PathCacheEvictions = pathCacheEvictions,
            ProcCacheHits = procCacheHits,
            ProcCacheMisses = procCacheMisses,
            ProcCacheEvictions = procCacheEvictions,
            DetectFilesOpened = detectFilesOpened,
            DetectFileOpenNull = detectFileOpenNull,
            DetectSizeFilteredSmall = detectSizeFilteredSmall,
            DetectSizeFilteredLarge = detectSizeFilteredLarge,
            DetectMagicMatched = detectMagicMatched,
            DetectFilesTypeUnsupported = detectFilesTypeUnsupported,
            DetectDirectoryFiltered = detectDirectoryFiltered,
            DetectPipelineDropped = detectPipelineDropped,
            PathNormalizationSkipped = pathNormalizationSkipped,
            HashFilesHashed = hashFilesHashed,
            HashBytesProcessed = hashBytesProcessed,
            HashPrefilterPassed = hashPrefilterPassed,
            HashPrefilterRejected = hashPrefilterRejected,
            TelemetrySent = telemetrySent,
            TelemetryFailed = telemetryFailed,
            Errors = errors,
            QueueWritesFailed = queueWritesFailed,
            QueueEntriesCorrupt = queueEntriesCorrupt,
            QueueFilesCorrupt = queueFilesCorrupt,
            QueueEntriesEvicted = queueEntriesEvicted,
            QueueEvictionFailed = queueEvictionFailed
        };
    }

    /// <summary>
    /// Each recording method follows this pattern: add to the OpenTelemetry instrument, then
    /// increment the shadow. A snapshot taken between the two steps leaves the event for the next
    /// period's shadow, while listeners already have it.
    /// </summary>
    public void DetectFileOpened()
    {
        _detectFilesOpened.Add(1);
        Interlocked.Increment(ref _shadowDetectFilesOpened);
    }

    /// <summary>
    /// Independent of DetectDirectoryFiltered. The two counters change only through separate calls,
    /// so whether one path bumps both depends on the caller.
    /// </summary>
    public void DetectFileOpenNull()
    {
        _detectFileOpenNull.Add(1);
        Interlocked.Increment(ref _shadowDetectFileOpenNull);
    }

    /// <summary>
    /// Too-small and too-large are separate counters, so size-filtered files for a period are their
    /// sum.
    /// </summary>
    public void DetectSizeFilteredSmall()
    {
        _detectSizeFilteredSmall.Add(1);
        Interlocked.Increment(ref _shadowDetectSizeFilteredSmall);
    }

    public void DetectSizeFilteredLarge()
    {
        _detectSizeFilteredLarge.Add(1);
        Interlocked.Increment(ref _shadowDetectSizeFilteredLarge);
    }

    /// <summary>
    /// Counted per matched file, with no record of which media type matched.
    /// </summary>
    public void DetectMagicMatched()
    {
        _detectMagicMatched.Add(1);
        Interlocked.Increment(ref _shadowDetectMagicMatched);
    }

    public void DetectFileTypeUnsupported()
    {
        _detectFilesTypeUnsupported.Add(1);
        Interlocked.Increment(ref _shadowDetectFilesTypeUnsupported);
    }

    public void DetectDirectoryFiltered()
    {
        _detectDirectoryFiltered.Add(1);
        Interlocked.Increment(ref _shadowDetectDirectoryFiltered);
    }

    /// <summary>
    /// Its shadow is reported as DetectPipelineDropped, distinct from TraceChannelDropped, which
    /// counts drops earlier in the trace stage.
    /// </summary>
    public void DetectPipelineDropped()
    {
        _detectPipelineDropped.Add(1);
        Interlocked.Increment(ref _shadowDetectPipelineDropped);
    }

    /// <summary>
    /// Its shadow is exchanged with the detect group even though the instrument name is not
    /// prefixed like the other detect counters.
    /// </summary>
    public void PathNormalizationSkipped()
    {
        _pathNormalizationSkipped.Add(1);
        Interlocked.Increment(ref _shadowPathNormalizationSkipped);
    }

    /// <summary>
    /// Feeds three instruments in one call, and only the first two have shadows. For example, two
    /// calls with 4096 and 1024 bytes give HashFilesHashed 2 and HashBytesProcessed 5120 in the
    /// next snapshot.
    /// </summary>
    public void HashFileCompleted(long byteCount, double durationSeconds)
    {
        _hashFilesHashed.Add(1);
        _hashBytesProcessed.Add(byteCount);
        _hashDuration.Record(durationSeconds);
        Interlocked.Increment(ref _shadowHashFilesHashed);
        // Interlocked.Add on a long keeps byte totals exact across concurrent callers.
        Interlocked.Add(ref _shadowHashBytesProcessed, byteCount);
    }

    public void HashPrefilterPassed(FileEventType eventType)
    {
        // The tag value is the enum name lowercased with the invariant culture, so it does not
        // vary with the machine's locale.
        _hashPrefilterPassed.Add(1, new KeyValuePair<string, object?>("event.type", eventType.ToString().ToLowerInvariant()));
        // The shadow ignores the event type, so the snapshot holds one total across all event
        // types.
        Interlocked.Increment(ref _shadowHashPrefilterPassed);
    }

    /// <summary>
    /// Takes no event type, unlike HashPrefilterPassed, so rejections carry no tag at all.
    /// </summary>
    public void HashPrefilterRejected()
    {
        _hashPrefilterRejected.Add(1);
        Interlocked.Increment(ref _shadowHashPrefilterRejected);
    }

    /// <summary>
    /// Paired with PathCacheMiss; each lookup is expected to record exactly one of the two for the
    /// ratio to hold.
    /// </summary>
    public void PathCacheHit()
    {
        _pathCacheHits.Add(1);
        Interlocked.Increment(ref _shadowPathCacheHits);
    }

    public void PathCacheMiss()
    {
        _pathCacheMisses.Add(1);
        Interlocked.Increment(ref _shadowPathCacheMisses);
    }

    /// <summary>
    /// Counted apart from hits and misses, so one lookup may record an eviction as well as a hit or
    /// a miss.
    /// </summary>
    public void PathCacheEviction()
    {
        _pathCacheEvictions.Add(1);
        Interlocked.Increment(ref _shadowPathCacheEvictions);
    }

    /// <summary>
    /// Updates the proc cache counters despite the Trace prefix, and feeds the ProcCache* snapshot
    /// fields.
    /// </summary>
    public void TraceProcCacheHit()
    {
        _procCacheHits.Add(1);
        Interlocked.Increment(ref _shadowProcCacheHits);
    }

    public void TraceProcCacheMiss()
    {
        _procCacheMisses.Add(1);
        Interlocked.Increment(ref _shadowProcCacheMisses);
    }

    /// <summary>
    /// Counts removals for any reason together; the snapshot has no per-reason split.
    /// </summary>
    public void TraceProcCacheEviction()
    {
        _procCacheEvictions.Add(1);
        Interlocked.Increment(ref _shadowProcCacheEvictions);
    }

    /// <summary>
    /// Called last among the Create* helpers. Each queue instrument here has one recording method
    /// below and one shadow field.
    /// </summary>
    private void CreateQueueCounters(Meter meter)
    {
        _queueWritesFailed = meter.CreateCounter<long>("monitor.queue.writes.failed", description: "Number of queue file write failures");
        _queueEntriesCorrupt = meter.CreateCounter<long>("monitor.queue.entries.corrupt", description: "Number of per-entry GCM authentication failures on load");
        _queueFileCorrupt = meter.CreateCounter<long>("monitor.queue.file.corrupt", description: "Number of queue files deleted due to deserialization or structural corruption");
        _queueEntriesEvicted = meter.CreateCounter<long>("monitor.queue.entries.evicted", description: "Detection alert entries evicted from the queue due to capacity bound");
        _queueEvictionFailed = meter.CreateCounter<long>("monitor.queue.eviction.failed", description: "Number of times queue eviction failed to delete an entry");
    }

    /// <summary>Records a queue file write failure.</summary>
    public void QueueWriteFailed()
    {
        _queueWritesFailed.Add(1);
        Interlocked.Increment(ref _shadowQueueWritesFailed);
    }

    /// <summary>Records a per-entry GCM authentication failure.</summary>
    public void QueueEntryCorrupt()
    {
        _queueEntriesCorrupt.Add(1);
        Interlocked.Increment(ref _shadowQueueEntriesCorrupt);
    }

    /// <summary>Records a queue file deleted due to deserialization or structural corruption.</summary>
    public void QueueFileCorrupt()
    {
        _queueFileCorrupt.Add(1);
        Interlocked.Increment(ref _shadowQueueFilesCorrupt);
    }

    /// <summary>Records a detection queue entry evicted due to capacity bound.</summary>
    public void QueueEntryEvicted()
    {
        _queueEntriesEvicted.Add(1);
        Interlocked.Increment(ref _shadowQueueEntriesEvicted);
    }

    /// <summary>Records a queue eviction that failed to delete an entry.</summary>
    public void QueueEvictionFailed()
    {
        _queueEvictionFailed.Add(1);
        Interlocked.Increment(ref _shadowQueueEvictionFailed);
    }

    /// <summary>
    /// Delivery outcome counters. Neither carries a tag, so sent and failed are plain totals on
    /// both sides.
    /// </summary>
    public void TelemetrySent()
    {
        _telemetrySent.Add(1);
        Interlocked.Increment(ref _shadowTelemetrySent);
    }

    public void TelemetryFailed()
    {
        _telemetryFailed.Add(1);
        Interlocked.Increment(ref _shadowTelemetryFailed);
    }

    /// <summary>
    /// The category string is passed straight through as the tag value, so each distinct string
    /// makes its own series for listeners. The shadow still counts them all as one.
    /// </summary>
    public void Error(string category)
    {
        _errors.Add(1, new KeyValuePair<string, object?>("error.category", category));
        Interlocked.Increment(ref _shadowErrors);
    }

    /// <summary>
    /// Adds a whole batch at once. Calls with 100, 250 and 50 leave TraceEventsRaw at 400 in the
    /// next snapshot. The int count widens to long for both the instrument and Interlocked.Add.
    /// </summary>
    public void TraceEventsRawBatch(int count)
    {
        _traceEventsRaw.Add(count);
        Interlocked.Add(ref _shadowTraceEventsRaw, count);
    }

    /// <summary>
    /// Per-event counterpart of TraceEventsRawBatch, adding exactly one per call.
    /// </summary>
    public void TraceEventReceived()
    {
        _traceEventsReceived.Add(1);
        Interlocked.Increment(ref _shadowTraceEventsReceived);
    }

    /// <summary>
    /// Trace-stage drops, reported apart from the detect stage's DetectPipelineDropped.
    /// </summary>
    public void TraceChannelDropped()
    {
        _traceChannelDropped.Add(1);
        Interlocked.Increment(ref _shadowTraceChannelDropped);
    }

    /// <summary>
    /// Its shadow sits with the trace group even though the instrument was created in
    /// CreateTraceDedupCounters.
    /// </summary>
    public void TraceDedupFiltered()
    {
        _traceDedupFiltered.Add(1);
        Interlocked.Increment(ref _shadowTraceDedupFiltered);
    }

    /// <summary>
    /// Feeds SetInfoCacheMisses in the snapshot, which is exchanged last within the trace group.
    /// </summary>
    public void TraceSetInfoCacheMiss()
    {
        _setInfoCacheMisses.Add(1);
        Interlocked.Increment(ref _shadowSetInfoCacheMisses);
    }

    /// <summary>
    /// Session 0 filtering and session 0 dropping are separate counters with separate shadows, so
    /// each call records only its own case.
    /// </summary>
    public void TraceSession0Filtered()
    {
        _traceSession0Filtered.Add(1);
        Interlocked.Increment(ref _shadowTraceSession0Filtered);
    }

    /// <summary>
    /// Last of the recording methods. Like the rest, it changes its instrument and its shadow with
    /// no lock.
    /// </summary>
    public void TraceSession0Dropped()
    {
        _traceSession0Dropped.Add(1);
        Interlocked.Increment(ref _shadowTraceSession0Dropped);
    }
}
