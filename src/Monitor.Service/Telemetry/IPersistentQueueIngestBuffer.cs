/*
 * Contract for a DetectionPayload buffer: enqueue returns success as a bool, items are read
 * through an async stream or ChannelReader, and payloads are acknowledged individually.
 */
using System.Collections.Generic;
using System.Threading.Channels;

namespace Monitor.Telemetry;

internal interface IPersistentQueueIngestBuffer
{
    bool TryEnqueue(DetectionPayload payload);
    IAsyncEnumerable<DetectionPayload> ReadAllAsync(CancellationToken cancellationToken);
    ChannelReader<DetectionPayload> Reader { get; }
    void Acknowledge(DetectionPayload payload);
}
