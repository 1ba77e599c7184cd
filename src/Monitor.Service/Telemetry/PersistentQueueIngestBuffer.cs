/*
 * Bounded in-memory queue of detection payloads: many threads write with TryEnqueue, and one
 * consumer reads through ReadAllAsync or Reader, both over the same channel.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;

namespace Monitor.Telemetry;

internal sealed class PersistentQueueIngestBuffer : IPersistentQueueIngestBuffer
{
    private readonly Channel<DetectionPayload> _channel;

    public PersistentQueueIngestBuffer(int capacity = 256)
    {
        // With DropOldest, a full channel discards its oldest item to accept the new one, so
        // TryEnqueue does not report failure because the channel is full; capacity must be
        // positive.
        _channel = Channel.CreateBounded<DetectionPayload>(new BoundedChannelOptions(capacity)
        {
            // One consumer, many writers.
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest,
        });
    }

    public bool TryEnqueue(DetectionPayload payload) => _channel.Writer.TryWrite(payload);

    public IAsyncEnumerable<DetectionPayload> ReadAllAsync(CancellationToken cancellationToken)
        => _channel.Reader.ReadAllAsync(cancellationToken);

    public ChannelReader<DetectionPayload> Reader => _channel.Reader;

    public void Acknowledge(DetectionPayload payload)
    {
    }
}
