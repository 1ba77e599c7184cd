/*
 * Tests FileScanStage's filter chain and the classification of its matches. Each file is meant to
 * stop at a different step: it can't be opened, it's too small, it's too large, it has no media
 * magic, or its hash fails the prefilter. The tests then check the counters for each step. Other
 * tests check that a second write of the same content by the same process is reported as a copy,
 * and that JPEG XL inside its container is classed as an image.
 */
using Microsoft.Extensions.DependencyInjection;
using Monitor.Abstraction;
using Monitor.Abstraction.Models;
using Monitor.Detection;
using static Monitor.Tests.FileActivityFolder;

namespace Monitor.Tests;

public class FileActivityScanTests
{
    [Fact]
    public async Task OnlyAMediaFileOfAllowedSizeWhoseHashPassesThePrefilterIsMatched()
    {
        using var folder = new FileActivityFolder();
        var listed = Jpeg(20_000, seed: 1);
        var large = folder.PathOf("large.jpg");
        using (var stream = File.Create(large))
        {
            // SetLength sets the size without writing any data.
            stream.SetLength((50L * 1024 * 1024) + 1); // sparse: past the 50 MB default maximum
        }

        // Steps reached, in order: missing fails to open, small is under the size minimum, large
        // is over the maximum, notes.txt has no media magic, unlisted passes the magic check but
        // not the prefilter, and listed passes all of them.
        var paths = new[]
        {
            folder.PathOf("missing.jpg"),
            folder.Write("small.jpg", Jpeg(1_000)),
            large,
            folder.Write("notes.txt", "plain text, not a media file"u8.ToArray().Concat(new byte[20_000]).ToArray()),
            folder.Write("unlisted.jpg", Jpeg(20_000, seed: 2)),
            folder.Write("listed.jpg", listed),
        };
        using var services = FileActivityHost.Build(new FakeKernelTrace(), new FakePrefilter(Sha1(listed)));

        var matches = await FileActivityHost.ScanAsync(
            services, [.. paths.Select(path => new FileSystemEvent { FilePath = path, Timestamp = DateTime.UtcNow })]);

        Assert.Equal(paths[^1], Assert.Single(matches).FilePath);
        var metrics = services.GetRequiredService<ScannerMetrics>().SnapshotAndReset();
        // Two magic matches, from unlisted.jpg and listed.jpg. Only listed.jpg passes the
        // prefilter.
        Assert.Equal(
            (1L, 1L, 1L, 2L, 1L, 1L),
            (metrics.DetectFileOpenNull, metrics.DetectSizeFilteredSmall, metrics.DetectSizeFilteredLarge,
             metrics.DetectMagicMatched, metrics.HashPrefilterRejected, metrics.HashPrefilterPassed));
    }

    [Fact]
    public async Task TheSameContentWrittenAgainByTheProcessUnderAnotherNameIsACopy()
    {
        using var folder = new FileActivityFolder();
        var content = Jpeg(20_000);
        var first = folder.Write("first.jpg", content);
        var second = folder.Write("second.jpg", content);
        using var services = FileActivityHost.Build(new FakeKernelTrace(), new FakePrefilter(Sha1(content)));

        // The same process id 5 writes identical content under two names, one after the other.
        var matches = await FileActivityHost.ScanAsync(
            services,
            new FileSystemEvent { ProcessId = 5, FilePath = first, EventType = FileEventType.Create, Timestamp = DateTime.UtcNow },
            new FileSystemEvent { ProcessId = 5, FilePath = second, EventType = FileEventType.Create, Timestamp = DateTime.UtcNow });

        Assert.Equal(2, matches.Count);
        Assert.Equal((FileEventType.Create, null), (matches[0].EventType, matches[0].PreviousPath));
        // The second match becomes a Copy with high confidence, and its PreviousPath is the first
        // file.
        Assert.Equal((FileEventType.Copy, FileActionConfidence.High, first), (matches[1].EventType, matches[1].Confidence, matches[1].PreviousPath));
    }

    [Fact]
    public async Task AJpegXlInItsContainerIsMatchedAsAnImage()
    {
        using var folder = new FileActivityFolder();
        // Starts with the 12-byte JPEG XL container header. The rest drops Jpeg's first three
        // bytes, so only the container marks the type.
        byte[] content = [0, 0, 0, 0x0C, (byte)'J', (byte)'X', (byte)'L', (byte)' ', 0x0D, 0x0A, 0x87, 0x0A, .. Jpeg(20_000)[3..]];
        using var services = FileActivityHost.Build(new FakeKernelTrace(), new FakePrefilter(Sha1(content)));

        var matches = await FileActivityHost.ScanAsync(services, new FileSystemEvent { FilePath = folder.Write("image.jxl", content), Timestamp = DateTime.UtcNow });

        Assert.Equal((FileMagicKind.JpegXl, MediaCategory.Image), (Assert.Single(matches).Kind, matches[0].Category));
    }
}
