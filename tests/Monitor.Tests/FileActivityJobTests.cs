/*
 * Runs one detection end to end through FileMonitorWorker. The fake trace raises a create and a
 * cleanup for one file object on a written JPEG. The scan hashes the file, the prefilter passes
 * that hash, and the capturing buffer receives the resulting payload, whose fields the test then
 * checks.
 */
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Monitor.Abstraction.Models;
using Monitor.Telemetry;
using Monitor.Workers;
using static Monitor.Tests.FakeKernelTrace;
using static Monitor.Tests.FileActivityFolder;

namespace Monitor.Tests;

public class FileActivityJobTests
{
    [Fact]
    public async Task AListedJpegWrittenAndClosedUnderTheKernelTraceIsQueuedAsADetection()
    {
        using var folder = new FileActivityFolder();
        var content = Jpeg(20_000);
        var path = folder.Write("photo.jpg", content);
        var buffer = new CapturingIngestBuffer();
        using var services = FileActivityHost.Build(
            new FakeKernelTrace(Create(1, path), Record("cleanup", 1)), new FakePrefilter(Sha1(content)));
        // The capturing buffer is passed explicitly, so the worker gets it in place of any
        // registered ingest buffer.
        using var worker = ActivatorUtilities.CreateInstance<FileMonitorWorker>(services, buffer);

        // The trace ends after its records, so the worker's pipeline drains and the worker stops by itself.
        await worker.StartAsync(CancellationToken.None);
        await worker.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(30));

        var payload = Assert.Single(buffer.Payloads);
        // The SHA-1 is expected as lowercase hex.
        Assert.Equal(Convert.ToHexStringLower(Sha1(content)), payload.File.Sha1);
        Assert.Equal(("photo.jpg", path, 20_000L), (payload.File.Filename, payload.File.Path, payload.File.Size));
        Assert.Equal((FileEventType.Create, FileActionConfidence.High), (payload.EventType, payload.Confidence));
        Assert.Empty(payload.ActiveUsers);
    }

    private sealed class CapturingIngestBuffer : IPersistentQueueIngestBuffer
    {
        public List<DetectionPayload> Payloads { get; } = [];

        /// <summary>
        /// Only TryEnqueue is implemented here; the other members throw.
        /// </summary>
        public ChannelReader<DetectionPayload> Reader => throw new NotSupportedException();

        public bool TryEnqueue(DetectionPayload payload)
        {
            Payloads.Add(payload);
            return true;
        }

        public IAsyncEnumerable<DetectionPayload> ReadAllAsync(CancellationToken cancellationToken) => throw new NotSupportedException();

        public void Acknowledge(DetectionPayload payload) => throw new NotSupportedException();
    }
}
