using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Monitor.Logging;

/// <summary>
/// Background service that deletes log files older than the configured retention period.
/// </summary>
/// <remarks>
/// <para>
/// Works with the <see cref="TimeProvider"/> abstraction so tests can inject a
/// controlled clock and verify retention logic without relying on real time passing.
/// </para>
/// </remarks>
/// <request-flow>
///
/// 1. Called once at start-up
/// 2. Read retention-days and log-directory paths from <see cref="LogRetentionOptions"/>
/// 3. List all monitor-*.log files in the configured directory
/// 4. For each file whose last-write timestamp is older than retention-days:
///    ├── Delete the file
///    └── Increment deletedCount
/// 5. If deletedCount &gt; 0, log an informational summary
/// 6. If deletedCount = 0, no log line is produced
///
/// </request-flow>
internal sealed partial class LogRetentionService : BackgroundService
{
    /// <summary>File pattern used to identify managed log files.</summary>
    internal const string LogFilePattern = "monitor-*.log";

    private readonly IOptionsMonitor<LogRetentionOptions> _options;
    private readonly ILogger<LogRetentionService> _logger;
    private readonly TimeProvider _timeProvider;



    /// <inheritdoc cref="LogRetentionService"/>
    public LogRetentionService(
        IOptionsMonitor<LogRetentionOptions> options,
        ILogger<LogRetentionService> logger,
        TimeProvider? timeProvider = null)
    {
        _options = options;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }


    /// <inheritdoc />
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Runs synchronously before returning, so cleanup happens once per start-up and never
        // again while the service runs.
        RunCleanup();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Executes one pass of log-file deletion (does not run on a timer loop).
    /// Exposed internally so tests can trigger a single cleanup pass.
    /// </summary>
    internal void RunCleanup()
    {
        var opts = _options.CurrentValue;
        string dir = opts.LogDirectory;

        // An empty or whitespace directory setting turns cleanup off.
        if (string.IsNullOrWhiteSpace(dir))
        {
            return;
        }

        // Clamped so zero or negative settings still keep at least one day of logs rather than
        // deleting current files.
        int retentionDays = Math.Max(1, opts.RetentionDays);
        // UTC on both sides, matching GetLastWriteTimeUtc below; with 7 days the cutoff is now
        // minus 7 days.
        DateTime cutoff = _timeProvider.GetUtcNow().UtcDateTime.AddDays(-retentionDays);

        try
        {
            if (!Directory.Exists(dir))
            {
                return;
            }

            int deletedCount = 0;
            foreach (var fileName in Directory.EnumerateFiles(dir, LogFilePattern))
            {
                // Per-file catch: a locked or protected file is logged and skipped so the
                // remaining files are still processed.
                try
                {
                    DateTime lastWrite = File.GetLastWriteTimeUtc(fileName);
                    if (lastWrite < cutoff)
                    {
                        File.Delete(fileName);
                        deletedCount++;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    LogDeleteFileFailed(_logger, ex);
                }
            }

            // Nothing is logged when no file was old enough.
            if (deletedCount > 0)
            {
                LogRetentionCompleted(_logger, deletedCount, retentionDays);
            }
        }
        catch (Exception ex)
        {
            // Catches everything else so a cleanup failure never propagates out of ExecuteAsync
            // into host start-up.
            LogCleanupFailed(_logger, ex);
        }
    }



    // -------------------------------------------------------------------------
    // Source-generated log messages
    // -------------------------------------------------------------------------

    [LoggerMessage(
        EventId = 1,
        Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Could not delete log file during retention cleanup.")]
    private static partial void LogDeleteFileFailed(
        ILogger logger, Exception ex);

    [LoggerMessage(
        EventId = 2,
        Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "Log retention: deleted {Count} log file(s) older than {Days} days.")]
    private static partial void LogRetentionCompleted(
        ILogger logger, int count, int days);

    [LoggerMessage(
        EventId = 3,
        Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Log retention cleanup failed.")]
    private static partial void LogCleanupFailed(
        ILogger logger, Exception ex);
}
