using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.O365.Security.ETW;
using Microsoft.O365.Security.ETW.Kernel;
using Monitor.Abstraction;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Services;
using Monitor.Caching;
using Monitor.Windows.Caching;
using Monitor.Windows.Configuration;
using Monitor.Windows.Internal;
using Monitor.Windows.Storage;

namespace Monitor.Windows.Etw;

/// <summary>
/// Runs the kernel trace with the FileIo and process providers until cancelled. Process records go to
/// <see cref="ProcessEventHandler"/>. A file object's create record caches its path (a device path resolved to a
/// drive path), set-information, delete and rename records mark it, and its cleanup record becomes one
/// <see cref="TraceFileEvent"/> — unless the same process and file object were reported within the dedupe window, or
/// the process runs in session 0 and isn't named in <see cref="ProcessFilterOptions.IncludedProcessNames"/>.
/// </summary>
internal sealed partial class KernelTraceRunner(
    IKernelTrace trace,
    ProcessEventHandler processEventHandler,
    ProcessStateCache processStateCache,
    IOptions<ProcessFilterOptions> filterOptions,
    ScannerMetrics metrics,
    ILogger<KernelTraceRunner> logger) : ITraceRunner
{
    // FileIo opcodes of the kernel trace.
    private const byte OpcodeCreate = 64;
    private const byte OpcodeCleanup = 65;
    private const byte OpcodeSetInformation = 69;
    private const byte OpcodeDelete = 70;
    private const byte OpcodeRename = 71;

    // FILE_INFORMATION_CLASS values carried by a set-information record.
    private const uint FileRenameInformation = 10;
    private const uint FileDispositionInformation = 13;
    private const uint FileDispositionInformationEx = 64;
    private const uint FileRenameInformationEx = 65;

    /// <summary>
    /// File object paths: at most 8192 entries, each kept 300_000 ms (5 minutes) by TickCount64.
    /// </summary>
    private readonly FileObjectPathCache _paths = new(capacity: 8192, windowMilliseconds: 300_000);
    /// <summary>
    /// Allows one event per process and file object per 1_000 ms (1 second); 4096 pairs are
    /// tracked.
    /// </summary>
    private readonly FileObjectDedupeCache _dedupe = new(capacity: 4096, windowMilliseconds: 1_000);
    /// <summary>
    /// Names match ignoring case, so "Foo.exe" and "foo.exe" are treated the same.
    /// </summary>
    private readonly HashSet<string> _includedProcessNames =
        new(filterOptions.Value.IncludedProcessNames, StringComparer.OrdinalIgnoreCase);

    public Task RunAsync(Action<TraceFileEvent> onEvent, CancellationToken cancellationToken)
    {
        var fileProvider = new FileInitIoProvider();
        fileProvider.OnEvent += record => HandleFileRecord(record, onEvent);
        var processProvider = new ProcessProvider();
        processProvider.OnEvent += processEventHandler.HandleRecord;
        trace.Enable(fileProvider);
        trace.Enable(processProvider);

        // Start blocks until Stop, so the trace gets a thread of its own.
        return Task.Factory.StartNew(
            () =>
            {
                // Cancellation calls Stop, which makes Start return and completes the task; the
                // token isn't passed to StartNew, so the delegate always runs.
                using var registration = cancellationToken.Register(trace.Stop);
                trace.Start();
            },
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    /// <summary>Session id of a process; false when it can't be had.</summary>
    public static bool ProcessIdToSessionId(uint processId, out uint sessionId)
    {
        try
        {
            // False with session 0 when the native function can't be loaded; callers must check
            // the result, not sessionId.
            return NativeMethods.ProcessIdToSessionId(processId, out sessionId);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            sessionId = 0;
            return false;
        }
    }

    private void HandleFileRecord(IEventRecord record, Action<TraceFileEvent> onEvent)
    {
        // Counted before the opcode switch, so ignored and failing records are included.
        metrics.TraceEventsRawBatch(1);
        try
        {
            switch (record.Opcode)
            {
                case OpcodeCreate:
                    // A true result is counted as a path cache eviction.
                    if (_paths.Set(record.GetUInt64("FileObject"), VolumePathResolver.NormalizeLookupPath(record.GetUnicodeString("OpenPath")), Environment.TickCount64))
                    {
                        metrics.PathCacheEviction();
                    }
                    break;
                case OpcodeSetInformation:
                    // Any other information class leaves the cached state untouched.
                    var infoClass = record.GetUInt32("InfoClass");
                    if (infoClass is FileRenameInformation or FileRenameInformationEx)
                    {
                        SetInformation(record, FileEventType.Rename);
                    }
                    else if (infoClass is FileDispositionInformation or FileDispositionInformationEx)
                    {
                        SetInformation(record, FileEventType.Delete);
                    }
                    break;
                case OpcodeDelete:
                    SetInformation(record, FileEventType.Delete);
                    break;
                case OpcodeRename:
                    SetInformation(record, FileEventType.Rename);
                    break;
                case OpcodeCleanup:
                    Cleanup(record, onEvent);
                    break;
            }
        }
        catch (Exception ex)
        {
            // A failing record is logged with its opcode and dropped, so later records are still
            // handled.
            LogFileRecordFailed(logger, record.Opcode, ex);
        }
    }

    private void SetInformation(IEventRecord record, FileEventType eventType)
    {
        // Marks with High confidence; a file object with no cached create is only counted as a
        // miss.
        if (!_paths.TrySetInformation(record.GetUInt64("FileObject"), eventType, FileActionConfidence.High, Environment.TickCount64))
        {
            metrics.TraceSetInfoCacheMiss();
        }
    }

    private void Cleanup(IEventRecord record, Action<TraceFileEvent> onEvent)
    {
        var fileObject = record.GetUInt64("FileObject");
        var now = Environment.TickCount64;
        // A miss means the create record wasn't seen or its entry aged out or was evicted; nothing
        // is emitted.
        if (!_paths.TryGetState(fileObject, now, out var state))
        {
            metrics.PathCacheMiss();
            return;
        }
        metrics.PathCacheHit();

        var processId = record.ProcessId;
        if (_dedupe.ShouldSkip(processId, fileObject, now))
        {
            metrics.TraceDedupFiltered();
            return;
        }

        // A process of unknown session passes; a session-0 one only when its name is included.
        if (processStateCache.IsSessionZero(processId) == true
            && !_includedProcessNames.Contains(processStateCache.GetProcessInfo(processId)?.Name ?? string.Empty))
        {
            metrics.TraceSession0Filtered();
            return;
        }

        // The timestamp is the cleanup record's, not the create record's.
        onEvent(new TraceFileEvent(
            processId,
            fileObject,
            state.Path,
            record.Timestamp,
            PreviousPath: state.PreviousPath,
            EventType: state.EventType,
            Confidence: state.Confidence));
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "Kernel trace file record with opcode {Opcode} could not be handled.")]
    private static partial void LogFileRecordFailed(ILogger logger, byte opcode, Exception ex);
}
