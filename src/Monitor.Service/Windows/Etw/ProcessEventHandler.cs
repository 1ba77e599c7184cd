using Monitor.Abstraction;
using Monitor.Windows.Caching;
using Monitor.Windows.Process;

using Microsoft.Extensions.Logging;
using Microsoft.O365.Security.ETW;

namespace Monitor.Windows.Etw;

/// <summary>
/// Handles ETW process events (Start, DCStart and Stop) and routes them
/// to <see cref="ProcessStateCache"/> for indexing.
///
/// Resolves image paths at event-receipt time so that later consumers can match
/// by path without doing Windows API calls themselves.
/// </summary>
internal sealed partial class ProcessEventHandler
{
    private readonly ProcessStateCache _processCache;
    private readonly IWindowsImagePathResolver _imagePathResolver;
    private readonly ILogger<ProcessEventHandler> _logger;
    private readonly ScannerMetrics _metrics;

    // ETW Process provider opcodes
    private const byte OpcodeProcessStart = 1;
    private const byte OpcodeProcessExit = 2;
    // OpcodeProcessDcStart (3) fires for pre-existing processes during the
    // session start rundown. Same field layout as Start — treat identically.
    private const byte OpcodeProcessDcStart = 3;

    public ProcessEventHandler(
        ProcessStateCache processCache,
        IWindowsImagePathResolver imagePathResolver,
        ILogger<ProcessEventHandler> logger,
        ScannerMetrics metrics)
    {
        _processCache = processCache ?? throw new ArgumentNullException(nameof(processCache));
        _imagePathResolver = imagePathResolver ?? throw new ArgumentNullException(nameof(imagePathResolver));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _metrics = metrics ?? throw new ArgumentNullException(nameof(metrics));
    }

    /// <summary>
    /// Parses a single ETW <see cref="IEventRecord"/> and routes the relevant
    /// process lifecycle events to <see cref="ProcessStateCache"/>.
    /// </summary>
    public void HandleRecord(IEventRecord record)
    {
        try
        {
            var opcode = record.Opcode;
            // The header's process is the creator (or the rundown context); the payload names the process itself.
            var pid = record.GetUInt32("ProcessId");

            // Capture tick count at record-receipt time.
            var now = Environment.TickCount64;

            // Any other opcode falls through and is ignored.
            switch (opcode)
            {
                case OpcodeProcessStart:
                case OpcodeProcessDcStart:
                    {
                        // An empty name when the field is missing.
                        var name = record.GetAnsiString("ImageFileName", string.Empty);

                        // Extract UserSID from the event record.
                        // Null when the field is absent or unreadable.
                        byte[]? sid = null;
                        // A missing or unreadable SID doesn't drop the process; it is recorded
                        // with a null SID.
                        try { sid = record.GetBinary("UserSID"); }
                        catch (Exception ex) { LogUserSidReadFailed(_logger, pid, ex); }

                        // Resolve image path at receipt.
                        string? resolvedImagePath = null;
                        try
                        {
                            // Resolved while the start record is handled, so later consumers never
                            // look up a pid after it has exited.
                            if (_imagePathResolver.TryGetImagePath(pid, out var path) && !string.IsNullOrWhiteSpace(path))
                                resolvedImagePath = path;
                        }
                        catch (Exception resolveEx) { LogUnexpectedImagePathResolutionError(_logger, pid, resolveEx); }

                        // Look up the session of the process; null when it cannot be determined.
                        var sessionIdConverted = KernelTraceRunner.ProcessIdToSessionId(pid, out var sessionId);
                        // A failed session lookup is counted here and passed on as a null session
                        // rather than 0, so the process isn't taken for a session-0 one.
                        if (!sessionIdConverted) _metrics.TraceSession0Dropped();
                        _processCache.OnProcessStart(
                            pid, name, sid, now, resolvedImagePath, sessionId: sessionIdConverted ? sessionId : null);

                        break;
                    }

                case OpcodeProcessExit:
                    {
                        // An exit needs only the pid and the receipt time.
                        _processCache.OnProcessExit(pid, now);
                        break;
                    }
            }
        }
        catch (Exception ex)
        {
            // Catches everything so an error in one record never escapes into the trace callback.
            LogUnexpectedProcessEventError(_logger, ex);
        }
    }

    [LoggerMessage(EventId = 4, Level = LogLevel.Debug,
        Message = "UserSID field absent or unreadable for PID {Pid}; SID will be null.")]
    private static partial void LogUserSidReadFailed(ILogger logger, uint pid, Exception ex);

    [LoggerMessage(EventId = 2, Level = LogLevel.Debug,
        Message = "Unexpected error resolving image path for PID {Pid}")]
    private static partial void LogUnexpectedImagePathResolutionError(ILogger logger, uint pid, Exception ex);

    [LoggerMessage(EventId = 3, Level = LogLevel.Error,
        Message = "Unexpected error handling ETW process event.")]
    private static partial void LogUnexpectedProcessEventError(ILogger logger, Exception ex);
}
