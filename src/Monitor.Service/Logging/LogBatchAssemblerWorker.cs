using System.Text.Json;
using System.Threading.Channels;

using Microsoft.Extensions.Hosting;

namespace Monitor.Logging;

/// <summary>
/// Reads forwarded <see cref="IotHubLogEntry"/> items and writes them, as JSON arrays of up to
/// <see cref="MaxBatchSize"/> entries, into the <see cref="ILogBatchChannel"/> that the support
/// telemetry session sends to IoT Hub.
/// </summary>
internal sealed class LogBatchAssemblerWorker(
    Channel<IotHubLogEntry> entries,
    ILogBatchChannel logBatchChannel) : BackgroundService
{
    private const int MaxBatchSize = 100;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ChannelReader<IotHubLogEntry> reader = entries.Reader;
        var batch = new List<IotHubLogEntry>(MaxBatchSize);

        try
        {
            // The loop ends when the channel is completed or the stop token fires. The
            // cancellation is swallowed only when it came from stoppingToken.
            while (await reader.WaitToReadAsync(stoppingToken).ConfigureAwait(false))
            {
                // This drains what is already buffered, up to MaxBatchSize. Any remainder stays in
                // the channel, and the next WaitToReadAsync returns at once for it.
                while (batch.Count < MaxBatchSize && reader.TryRead(out IotHubLogEntry? entry))
                {
                    batch.Add(entry);
                }

                // The result of TryWrite is ignored, so a batch the channel refuses is lost.
                logBatchChannel.TryWrite(JsonSerializer.Serialize(batch));
                // Clear keeps the list's capacity, so the same buffer is reused for every batch.
                batch.Clear();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutting down.
        }
    }
}
