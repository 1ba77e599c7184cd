using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Monitor.Logging;

/// <summary>
/// Producer/consumer queue carrying serialized batches of log lines from the
/// logger pipeline to the background sender. Bounded so a stuck consumer
/// drops oldest rather than growing memory indefinitely.
/// </summary>
internal sealed class InMemoryLogBatchChannel : ILogBatchChannel
{
    // If the sender falls behind by more than this many batches, the oldest
    // unsent batches get dropped.
    private const int Capacity = 50;

    /// <summary>
    /// With DropOldest a full channel evicts the oldest batch and still accepts this one, so false
    /// comes back only once the writer has been completed.
    /// </summary>
    public bool TryWrite(string batch) => _channel.Writer.TryWrite(batch);

    public async IAsyncEnumerable<string> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var batch in _channel.Reader.ReadAllAsync(cancellationToken))
        {
            yield return batch;
        }
    }

    /// <summary>
    /// Several logger threads write but only one sender reads; SingleReader lets the channel skip
    /// reader synchronization, so ReadAllAsync must not be enumerated by two consumers at once.
    /// </summary>
    private readonly Channel<string> _channel = Channel.CreateBounded<string>(
        new BoundedChannelOptions(Capacity)
        {
            FullMode      = BoundedChannelFullMode.DropOldest,
            SingleReader  = true,
            SingleWriter  = false,
        });
}

/// <summary>
/// One log entry in flight: a payload that has been formatted for the IoT
/// Hub wire but not yet sent.
/// </summary>
/// <param name="Timestamp">UTC timestamp of the entry.</param>
/// <param name="Level">Log level string (e.g. "Information", "Warning").</param>
/// <param name="Category">Logger category — typically the producing type name.</param>
/// <param name="Message">
/// Fully-rendered message text. No structured-logging template placeholders
/// remain; the message has already been formatted by the source logger.
/// </param>
internal sealed record IotHubLogEntry(
    [property: JsonPropertyName("ts")]  DateTimeOffset Timestamp,
    [property: JsonPropertyName("lvl")] string         Level,
    [property: JsonPropertyName("cat")] string         Category,
    [property: JsonPropertyName("msg")] string         Message);
