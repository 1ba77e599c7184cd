using System.Threading.Channels;

namespace Monitor.Pipeline;

/// <summary>
/// Bounded transformation stage for the monitor pipeline. Each stage reads items
/// from a <see cref="ChannelReader{T}"/>, transforms them into another type,
/// and writes the results to its own output channel. Multiple stages can be
/// chained by starting them in sequence (feeding the first stage's output reader
/// into the second stage's input).
/// </summary>
/// <remarks>
/// By default uses <see cref="BoundedChannelFullMode.DropOldest"/> on the
/// output channel: when the downstream consumer falls behind, the channel
/// drops the oldest queued items rather than back-pressuring upstream.
/// The optional <c>onItemDropped</c> parameter on <see cref="Start"/> is
/// invoked for every item the output channel evicts, so a subclass can tie
/// the drop to a per-item action such as releasing pooled buffers.
/// </remarks>
internal abstract class PipelineStage<TIn, TOut> where TOut : class
{
    /// <summary>
    /// Transforms a single input item into an output item, or <c>null</c> to drop it.
    /// </summary>
    protected abstract ValueTask<TOut?> ProcessAsync(TIn input, CancellationToken ct);

    /// <summary>
    /// Override to handle errors during processing. Default behavior is to
    /// ignore the error and continue with the next item. Implementations can
    /// log, store the exception, trigger alerts, etc.
    /// </summary>
    protected virtual void OnError(TIn input, Exception ex) { }

    /// <summary>
    /// Invoked when <see cref="ChannelWriter{T}.TryWrite"/> on the output
    /// channel returned <c>false</c>, i.e. the processed result could not be
    /// queued and was discarded. Default no-op.
    /// Subclasses should override to increment a cumulative counter and
    /// log periodically rather than per drop; per-drop logging would
    /// flood the operator during a real backlog.
    /// </summary>
    /// <remarks>
    /// Called from worker tasks, so the subclass's accounting must be
    /// thread-safe when <c>parallelism &gt; 1</c>. Implement with
    /// <see cref="System.Threading.Interlocked"/>, not a plain field.
    /// </remarks>
    protected virtual void OnOutputDropped(TIn input) { }

    /// <summary>
    /// Start the pipeline stage processing from the input reader with the specified parallelism.
    /// Returns a reader for the output of this stage and a worker task that signals completion.
    /// </summary>
    public (ChannelReader<TOut> Reader, Task Completion) Start(
        ChannelReader<TIn> input,
        int capacity,
        int parallelism,
        CancellationToken ct,
        BoundedChannelFullMode fullMode = BoundedChannelFullMode.DropOldest,
        Action<TOut>? onItemDropped = null)
    {
        var channel = CreateOutputChannel(capacity, parallelism, fullMode, onItemDropped);

        // A parallelism of 0 starts no workers, so the output completes at once without reading
        // any input.
        var workers = new Task[parallelism];
        for (var i = 0; i < parallelism; i++)
        {
            workers[i] = RunWorkerAsync(input, channel.Writer, ct);
        }

        // CancellationToken.None keeps this task from being skipped when ct is already cancelled;
        // otherwise the writer would never complete and readers would wait forever.
        var workerCompletion = Task.Run(async () =>
        {
            try
            {
                await Task.WhenAll(workers).ConfigureAwait(false);
            }
            finally
            {
                // Runs even if a worker faulted, so the output always completes; the fault reaches
                // callers only through the returned Completion task, not through the reader.
                channel.Writer.TryComplete();
            }
        }, CancellationToken.None);

        return (channel.Reader, workerCompletion);
    }

    /// <summary>
    /// Build the bounded output channel for a stage. Single-writer when
    /// parallelism == 1 so the channel can skip per-write synchronization;
    /// otherwise multi-writer. The <paramref name="onItemDropped"/>
    /// callback is only installed when the caller supplies one.
    /// </summary>
    private static Channel<TOut> CreateOutputChannel(
        int capacity,
        int parallelism,
        BoundedChannelFullMode fullMode,
        Action<TOut>? onItemDropped)
    {
        var options = new BoundedChannelOptions(capacity)
        {
            SingleWriter = parallelism == 1,
            SingleReader = true,
            FullMode     = fullMode,
        };
        return onItemDropped is null
            ? Channel.CreateBounded<TOut>(options)
            : Channel.CreateBounded<TOut>(options, onItemDropped);
    }

    private async Task RunWorkerAsync(
        ChannelReader<TIn> input,
        ChannelWriter<TOut> output,
        CancellationToken ct)
    {
        try
        {
            // All workers share one input reader, so each item is processed exactly once, but
            // output order is not preserved when parallelism exceeds 1.
            await foreach (var item in input.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    var result = await ProcessAsync(item, ct).ConfigureAwait(false);
                    if (result is not null)
                    {
                        // TryWrite fails on a full channel only in Wait mode; the drop modes
                        // accept the write and evict through onItemDropped instead.
                        if (!output.TryWrite(result))
                        {
                            // The output channel refused the result, so it is
                            // discarded. Notify the subclass so the drop is
                            // observable.
                            OnOutputDropped(item);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of ct ends the worker; an OperationCanceledException from
                    // any other source goes to OnError like other failures.
                    break;
                }
                catch (Exception ex)
                {
                    // The worker moves on to the next item; if OnError itself throws, this worker
                    // stops and Completion faults.
                    OnError(item, ex);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Channel reader torn down due to cancellation.
        }
    }
}
