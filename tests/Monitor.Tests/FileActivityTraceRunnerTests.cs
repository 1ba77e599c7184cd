/*
 * Tests KernelTraceRunner and the process cache through the fake trace. A created file object is
 * reported once at cleanup, typed by the steps seen in between. The tests also check what is
 * counted but not reported: repeats, unknown file objects and session-0 processes that aren't in
 * the include list. The last tests feed ProcessEventHandler and ProcessStateCache directly,
 * including a start event that arrives while a lookup is still running.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.O365.Security.ETW;
using Monitor.Abstraction;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;
using Monitor.Windows.Caching;
using Monitor.Windows.Etw;
using static Monitor.Tests.FakeKernelTrace;

namespace Monitor.Tests;

public class FileActivityTraceRunnerTests
{
    private const string PathA = @"\Device\HarddiskVolume3\Users\a\photo.jpg";

    /// <summary>
    /// Per the expected values, "rename", setinfo class 10, "delete" and setinfo class 13 change
    /// the type, while setinfo class 4 leaves it as Create.
    /// </summary>
    [Theory]
    [InlineData("cleanup", FileEventType.Create)]
    [InlineData("rename cleanup", FileEventType.Rename)]
    [InlineData("setinfo:10 cleanup", FileEventType.Rename)]
    [InlineData("delete cleanup", FileEventType.Delete)]
    [InlineData("setinfo:13 cleanup", FileEventType.Delete)]
    [InlineData("setinfo:4 cleanup", FileEventType.Create)]
    public async Task ACreatedFileObjectIsReportedOnceAtCleanupWithWhatWasDoneToIt(string steps, FileEventType expected)
    {
        // A create record for file object 9 comes first, followed by each step on object 9.
        var records = steps.Split(' ').Select(step => Record(step, 9)).Prepend(Create(9, PathA));
        using var services = FileActivityHost.Build(new FakeKernelTrace([.. records]), new FakePrefilter());

        var reported = Assert.Single(await FileActivityHost.RunTraceAsync(services));

        Assert.Equal((9UL, PathA, expected, FileActionConfidence.High), (reported.FileObject, reported.FilePath, reported.EventType, reported.Confidence));
        // Only a rename carries a previous path, which here equals the created path.
        Assert.Equal(expected == FileEventType.Rename ? PathA : null, reported.PreviousPath);
    }

    [Fact]
    public async Task RepeatsAndUnknownFileObjectsAreCountedNotReported()
    {
        using var services = FileActivityHost.Build(
            new FakeKernelTrace(
                Create(1, PathA), Record("cleanup", 1),
                Create(1, PathA), Record("cleanup", 1), // same process and file object again: dedupe
                Record("rename", 2),                    // never created: set-information miss
                Record("cleanup", 3)),                  // never created: path miss
            new FakePrefilter());

        var reported = await FileActivityHost.RunTraceAsync(services);

        Assert.Single(reported);
        var metrics = services.GetRequiredService<ScannerMetrics>().SnapshotAndReset();
        // Six raw records. Two path hits come from the two cleanups of object 1, and one miss from
        // the cleanup of object 3. One dedupe comes from the repeat on object 1, and one
        // set-information miss from the rename of object 2.
        Assert.Equal(
            (6L, 2L, 1L, 1L, 1L),
            (metrics.TraceEventsRaw, metrics.PathCacheHits, metrics.PathCacheMisses, metrics.TraceDedupFiltered, metrics.SetInfoCacheMisses));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ASessionZeroProcessIsLeftOutUnlessItsNameIsIncluded(bool included)
    {
        // The name differs in case from "backup.exe", yet the test expects it to match.
        Dictionary<string, string?> settings = included ? new() { ["DeviceTwin:ProcessFilter:IncludedProcessNames:0"] = "BACKUP.exe" } : [];
        using var services = FileActivityHost.Build(
            new FakeKernelTrace(Create(1, PathA, processId: 7), Record("cleanup", 1, processId: 7)),
            new FakePrefilter(),
            settings);
        // Process 7 is cached with session 0 before the trace runs.
        services.GetRequiredService<ProcessStateCache>().OnProcessStart(7, "backup.exe", null, Environment.TickCount64, sessionId: 0);

        var reported = await FileActivityHost.RunTraceAsync(services);

        Assert.Equal(included ? 1 : 0, reported.Count);
        Assert.Equal(included ? 0 : 1, services.GetRequiredService<ScannerMetrics>().SnapshotAndReset().TraceSession0Filtered);
    }

    [Fact]
    public void AProcessStartIsCachedUnderTheProcessItNamesNotItsCreator()
    {
        using var services = FileActivityHost.Build(new FakeKernelTrace(), new FakePrefilter());

        // Record opcode 1 from process 4. The started process is the ProcessId property, 1234, so
        // the entry is expected under 1234.
        services.GetRequiredService<ProcessEventHandler>().HandleRecord(
            new EventRecord(1, 4, new Dictionary<string, object> { ["ProcessId"] = 1234u, ["ImageFileName"] = "photos.exe" }));

        Assert.Equal("photos.exe", services.GetRequiredService<ProcessStateCache>().GetProcessInfo(1234)?.Name);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AProcessStartedWhileTheProcessIsLookedUpKeepsWhatTheLookupFound(bool cachedWithoutImagePath)
    {
        using var services = FileActivityHost.Build(new FakeKernelTrace(), new FakePrefilter());
        var lookup = new RacingProcessLookup();
        using var cache = new ProcessStateCache(lookup, services.GetRequiredService<ScannerMetrics>(), NullLogger<ProcessStateCache>.Instance);
        if (cachedWithoutImagePath)
        {
            // In the true case an entry for 7 already exists, without an image path, before the
            // lookup.
            cache.OnProcessStart(7, "photos.exe", null, now: 1);
        }
        // A start event for 7 arrives during the lookup, again without an image path.
        lookup.DuringLookup = () => cache.OnProcessStart(7, "photos.exe", null, now: 2);

        // The image path found by the lookup survives that start event.
        Assert.Equal(@"C:\photos.exe", cache.GetProcessInfo(7)?.ImagePath);
    }

    /// <summary>A process lookup during which a Process-Start for the same id arrives.</summary>
    private sealed class RacingProcessLookup : IProcessInfoProvider
    {
        public Action DuringLookup { get; set; } = () => { };

        public ProcessInfo? GetProcessInfo(uint processId)
        {
            DuringLookup();
            return new ProcessInfo(processId, "photos.exe", null, @"C:\photos.exe");
        }
    }
}
