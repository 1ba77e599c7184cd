/*
 * Starts the trace runner in the background and returns at once the reader of a bounded channel.
 * The runner's callback writes each converted event with TryWrite. When the trace ends, by
 * cancellation, by error or normally, the writer is completed, so readers see the end of the
 * channel.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Monitor.Abstraction;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;
using Monitor.Abstraction.Services;

namespace Monitor.Windows;

/// <summary>
/// Runs the <see cref="ITraceRunner"/> and hands each <see cref="TraceFileEvent"/> on as a
/// <see cref="FileSystemEvent"/> through a bounded channel; an event that finds the channel full is dropped.
/// </summary>
internal sealed partial class FileMonitorProvider(
    ITraceRunner traceRunner,
    ScannerMetrics metrics,
    ILogger<FileMonitorProvider> logger) : IFileMonitorProvider
{
    private const int ChannelCapacity = 4096;

    public ChannelReader<FileSystemEvent> Start(CancellationToken cancellationToken)
    {
        // With the default full mode, TryWrite returns false once 4096 events are buffered; that
        // event is dropped rather than blocking the trace callback. SingleWriter is set because
        // only the callback writes to the channel.
        var channel = Channel.CreateBounded<FileSystemEvent>(new BoundedChannelOptions(ChannelCapacity) { SingleWriter = true });
        // Not awaited. Failures are handled inside RunAsync, which logs them and completes the
        // channel, so nothing needs to observe the returned task.
        _ = RunAsync(channel.Writer, cancellationToken);
        return channel.Reader;
    }

    private async Task RunAsync(ChannelWriter<FileSystemEvent> writer, CancellationToken cancellationToken)
    {
        try
        {
            await traceRunner.RunAsync(
                traceEvent =>
                {
                    // For example, with the reader stalled and 4096 events queued, the 4097th is
                    // dropped and counted by TraceChannelDropped, not by TraceEventReceived.
                    if (writer.TryWrite(ToFileSystemEvent(traceEvent)))
                    {
                        metrics.TraceEventReceived();
                    }
                    else
                    {
                        metrics.TraceChannelDropped();
                    }
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogTraceFailed(logger, ex);
        }
        finally
        {
            // TryComplete runs on every exit path, so the reader's WaitToReadAsync returns false
            // instead of waiting forever.
            writer.TryComplete();
        }
    }

    private static FileSystemEvent ToFileSystemEvent(TraceFileEvent traceEvent) => new()
    {
        ProcessId = traceEvent.ProcessId,
        FilePath = traceEvent.FilePath,
        EventType = traceEvent.EventType,
        Timestamp = traceEvent.Timestamp,
        ProcessName = traceEvent.ProcessName,
        UserId = traceEvent.UserId,
        PreviousPath = traceEvent.PreviousPath,
        SidBytes = traceEvent.SidBytes,
        Confidence = traceEvent.Confidence,
    };

    [LoggerMessage(EventId = 1, Level = LogLevel.Error, Message = "Kernel trace stopped with an error; no more file events.")]
    private static partial void LogTraceFailed(ILogger logger, Exception ex);
}
