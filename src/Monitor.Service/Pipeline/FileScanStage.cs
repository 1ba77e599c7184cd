/*
 * Each file event is turned into an optional HashMatch. The stage opens the file once, then uses
 * that same handle to read the length, check the size limits, detect the magic bytes and compute a
 * streaming SHA-1, so every step sees the same open file. Every gate that fails returns null
 * rather than throwing, and most of them record a metric for the reason. The dedupe cache and the
 * copy-correlation cache carry state from one event to the next: a hash that passes the prefilter
 * is stored, so a later write of the same content by the same process can be relabeled as a copy.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32.SafeHandles;
using Monitor.Abstraction;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Pipeline;
using Monitor.Abstraction.Providers;
using Monitor.Caching;
using Monitor.Configuration;
using Monitor.Detection;
using Monitor.Services;

namespace Monitor.Pipeline;

/// <summary>
/// Consumes <see cref="FileSystemEvent"/>, applies size and magic-byte gating, opens the file, computes its
/// SHA-1 streaming, checks it against the hash prefilter, and emits a <see cref="HashMatch"/> enriched with
/// process and user info.
/// </summary>
internal sealed partial class FileScanStage : PipelineStage<FileSystemEvent, HashMatch>
{
    // File length from the open handle; defaults to RandomAccess.GetLength(fileHandle).
    internal delegate long GetFileLengthDelegate(SafeFileHandle handle);

    private readonly IProcessInfoProvider _processInfo;
    private readonly IProcessUserResolver _userResolver;
    private readonly IFileOpenHandle _fileOpenHandler;
    private readonly ScanningOptions _options;
    private readonly IHashPrefilter _prefilter;
    /// <summary>
    /// Created in the constructor rather than injected, so every FileScanStage instance keeps its
    /// own 30,000 ms skip window.
    /// </summary>
    private readonly FileHashDedupeCache _hashDedup;
    private readonly ScannerMetrics _metrics;
    private readonly ILogger<FileScanStage> _logger;
    private readonly GetFileLengthDelegate _getFileLength;
    private readonly ICopyCorrelationCache _copyCorrelationCache;

    /// <summary>
    /// The last two parameters are optional; when either is null, the constructor falls back to
    /// RandomAccess.GetLength or to a NullCopyCorrelationCache.
    /// </summary>
    public FileScanStage(
        IProcessInfoProvider processInfo,
        IProcessUserResolver userResolver,
        IFileOpenHandle fileOpenHandler,
        IHashPrefilter prefilter,
        IOptions<ScanningOptions> options,
        ScannerMetrics metrics,
        ILogger<FileScanStage> logger,
        GetFileLengthDelegate? getFileLength = null,
        ICopyCorrelationCache? copyCorrelationCache = null)
    {
        _processInfo = processInfo;
        _userResolver = userResolver;
        _fileOpenHandler = fileOpenHandler;
        _prefilter = prefilter;
        _metrics = metrics;
        _logger = logger;
        _options = options.Value;

        // Initial capacity matches the old default — not derived from
        // InputQueueCapacity (that queue buffers FileSystemEvent, not HashMatch).
        // 8192 entries × (8-byte key + 8-byte expiry) ≈ 130 KB.
        _hashDedup = new FileHashDedupeCache(capacity: 8192, windowMilliseconds: 30_000L);

        _getFileLength = getFileLength ?? RandomAccess.GetLength;
        _copyCorrelationCache = copyCorrelationCache ?? new NullCopyCorrelationCache();
    }

    protected override async ValueTask<HashMatch?> ProcessAsync(FileSystemEvent input, CancellationToken ct)
    {
        // A null handle means the file could not be opened; this is counted and skipped, not
        // raised through OnError.
        using var handle = _fileOpenHandler.OpenRead(input.FilePath);
        if (handle is null)
        {
            _metrics.DetectFileOpenNull();
            return null;
        }
        _metrics.DetectFileOpened();

        long length;
        try
        {
            // File length via the platform's optimized method on the held handle instead of a path-based stat.
            length = _getFileLength(handle);
        }
        catch (Exception ex) when (ex is NotSupportedException
            or System.IO.IOException { HResult: Win32HResults.ErrorInvalidParameter or Win32HResults.ErrorInvalidFunction })
        {
            // RandomAccess.GetLength throws NotSupportedException for non-regular files (FIFO/pipe/device) on
            // Unix; on Windows such handles fail with ERROR_INVALID_PARAMETER (0x80070057) or
            // ERROR_INVALID_FUNCTION (0x80070001). All are a file type we do not scan, not a failure.
            _metrics.DetectFileTypeUnsupported();
            return null;
        }
        // Both bounds are inclusive: with MinFileSizeBytes of 1024, a file of exactly 1024 bytes
        // passes this check.
        if (length < _options.MinFileSizeBytes)
        {
            _metrics.DetectSizeFilteredSmall();
            return null;
        }
        if (length > _options.MaxFileSizeBytes)
        {
            _metrics.DetectSizeFilteredLarge();
            return null;
        }

        // Same file, same size, recently hashed by the same process? Skip the SHA-1 rehash.
        if (_hashDedup.ShouldSkip(input.ProcessId, input.FilePath, length, Environment.TickCount64))
        {
            return null;
        }

        FileMagicKind kind;
        MediaCategory category;
        try
        {
            // A false result means the content is not a recognized media kind; the event is
            // dropped without a metric.
            if (!FileMagicDetector.TryDetect(handle, out kind, out category))
            {
                return null;
            }
        }
        catch (IOException)
        {
            _metrics.Error("io_failure");
            return null;
        }
        _metrics.DetectMagicMatched();

        string procName;
        ProcessInfo? procInfo = null;
        // When the event already names the process, no lookup runs, so procInfo stays null and
        // ProcessPath in the result is null as well.
        if (!string.IsNullOrEmpty(input.ProcessName))
        {
            procName = input.ProcessName;
        }
        else
        {
            procInfo = _processInfo.GetProcessInfo(input.ProcessId);
            procName = procInfo?.Name ?? string.Empty;
        }

        ResolvedUser? user = null;
        if (input.UserId is not null)
        {
            user = _userResolver.ResolveUserByUid(input.UserId.Value);
        }
        else
        {
            // SID sources are tried in order: the event's bytes, then the lookup made above, then
            // a fresh lookup. The fresh lookup runs whenever both earlier sources are null,
            // including when the first lookup returned no SID.
            var sidBytes = input.SidBytes ?? procInfo?.SidBytes ?? _processInfo.GetProcessInfo(input.ProcessId)?.SidBytes;
            user = sidBytes is null ? null : _userResolver.ResolveUser(sidBytes);
        }

        // The FileStream wraps the handle that is already open, so the file is not opened a second
        // time. It uses an 81,920-byte buffer and is opened for asynchronous I/O.
        await using var stream = new FileStream(handle, FileAccess.Read, 81920, true);

        // SHA1.HashDataAsync handles streaming internally: it reads and feeds blocks until the stream returns 0 bytes.
        long hashStartedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        // The pool may hand back an array longer than 20 bytes, so only the first 20 bytes, the
        // SHA-1 digest size, are used as the hash destination.
        var hashBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(20);
        try
        {
            var hash = hashBuffer.AsMemory(0, 20);

            var bytesRead = await SHA1.HashDataAsync(stream, hash, ct).ConfigureAwait(false);

            // HashDataAsync returns the number of bytes it wrote into the destination; any count
            // other than 20 drops the event.
            if (bytesRead != hash.Length)
            {
                LogUnexpectedHashLength(_logger, bytesRead, hash.Length);
                return null;
            }

            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(hashStartedAt);
            // After hashing, stream.Position is the number of bytes actually read, which can
            // differ from the length read earlier if the file changed in between.
            _metrics.HashFileCompleted(stream.Position, elapsed.TotalSeconds);

            // Only hashes the prefilter considers likely matches go on to hex formatting and
            // correlation.
            if (!_prefilter.IsLikelyMatch(hash.Span))
            {
                _metrics.HashPrefilterRejected();
                return null;
            }

            var sha1Hex = FormatHash(hash.Span);

            (FileEventType EventType, FileActionConfidence Confidence, string? PreviousPath) eventCorrelation =
                (input.EventType, input.Confidence, input.PreviousPath);

            // The lookup uses a window of 30 seconds, measured from the event's own timestamp in
            // ticks, for the same process and the same hash.
            if (_copyCorrelationCache.TryGetCopy(sha1Hex, input.ProcessId, input.Timestamp.Ticks, TimeSpan.FromSeconds(30), out var correlatedSourcePath))
            {
                if (eventCorrelation.EventType is FileEventType.Create or FileEventType.Close)
                {
                    // A hit whose stored path equals this path (ignoring case) is the same file
                    // written again, so it is not relabeled as a copy.
                    if (!string.Equals(correlatedSourcePath, input.FilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        eventCorrelation.EventType = FileEventType.Copy;
                        eventCorrelation.Confidence = FileActionConfidence.High;
                        eventCorrelation.PreviousPath = correlatedSourcePath;
                    }
                }
            }
            // Record this write so a later write of the same content can be correlated as a copy.
            _copyCorrelationCache.Store(sha1Hex, input.ProcessId, input.FilePath, input.Timestamp.Ticks);
            _metrics.HashPrefilterPassed(eventCorrelation.EventType);
            return new HashMatch
            {
                FilePath = input.FilePath,
                ProcessId = input.ProcessId,
                ProcessName = procName,
                ProcessPath = procInfo?.ImagePath,
                UserName = user?.Name ?? string.Empty,
                UserDomain = user?.Domain ?? string.Empty,
                UserSid = user?.SidString ?? string.Empty,
                Timestamp = input.Timestamp,
                Kind = kind,
                Category = category,
                Sha1Hex = sha1Hex,
                FileSizeBytes = length,
                EventType = eventCorrelation.EventType,
                Confidence = eventCorrelation.Confidence,
                PreviousPath = eventCorrelation.PreviousPath
            };
        }
        finally
        {
            // Placed in finally so that every return path and every exception hands the rented
            // buffer back to the pool.
            System.Buffers.ArrayPool<byte>.Shared.Return(hashBuffer);
        }
    }

    protected override void OnError(FileSystemEvent input, Exception ex)
    {
        // UnauthorizedAccessException and IOException get their own labels; any other exception is
        // counted as "scan".
        _metrics.Error(ex switch
        {
            UnauthorizedAccessException => "access_denied",
            IOException => "io_failure",
            _ => "scan",
        });
        LogFileScanFailed(_logger, ex);
    }

    protected override void OnOutputDropped(FileSystemEvent input) => _metrics.DetectPipelineDropped();

    /// <summary>
    /// Each byte becomes two lowercase hex characters, high nibble first. For example, 0xA7 becomes
    /// "a7", and a 20-byte digest becomes 40 characters.
    /// </summary>
    static string FormatHash(ReadOnlySpan<byte> bytes)
    {
        const string HEX = "0123456789abcdef";

        return string.Create(bytes.Length * 2, bytes, (chars, sha1Bytes) =>
        {
            int i = 0;
            foreach (byte b in sha1Bytes)
            {
                chars[i++] = HEX[b >>> 4];
                chars[i++] = HEX[b & 0x0F];
            }
        });
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "SHA-1 returned unexpected byte count {Actual}; expected {Expected}.")]
    private static partial void LogUnexpectedHashLength(ILogger logger, int actual, int expected);

    [LoggerMessage(EventId = 2, Level = LogLevel.Warning, Message = "FileScan failed.")]
    private static partial void LogFileScanFailed(ILogger logger, Exception ex);
}
