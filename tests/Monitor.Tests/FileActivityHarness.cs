/*
 * Shared fakes and helpers for the file-activity tests. FakeKernelTrace replays ETW-shaped records
 * to the file providers enabled on it and then returns, which ends the trace. FakePrefilter passes
 * only the listed hashes. FileActivityFolder writes test files into a temp folder.
 * FileActivityHost registers the service's file-activity components with these fakes, then either
 * runs the trace runner to its end or pushes events through FileScanStage and collects the
 * matches.
 */
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.O365.Security.ETW;
using Microsoft.O365.Security.ETW.Kernel;
using Monitor.Abstraction;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;
using Monitor.Configuration;
using Monitor.Pipeline;
using Monitor.Services;
using Monitor.Windows;
using Monitor.Windows.Etw;

namespace Monitor.Tests;

/// <summary>A kernel trace that raises its file records in order when started, then ends as a stopped trace does.</summary>
internal sealed class FakeKernelTrace(params IEventRecord[] records) : IKernelTrace
{
    /// <summary>
    /// Filled by Enable, which must be called before Start for any records to be delivered.
    /// </summary>
    private readonly List<FileInitIoProvider> _fileProviders = [];

    public void Enable(FileInitIoProvider provider) => _fileProviders.Add(provider);

    public void Enable(ProcessProvider provider)
    {
    }

    /// <summary>
    /// Raises every record, in order, to each enabled file provider on the calling thread and then
    /// returns.
    /// </summary>
    public void Start()
    {
        foreach (var record in records)
        {
            _fileProviders.ForEach(provider => provider.Raise(record));
        }
    }

    public void Stop()
    {
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// A create record with opcode 64 carries the file object and its opened path. Later Record
    /// calls refer to it through the same fileObject.
    /// </summary>
    public static IEventRecord Create(ulong fileObject, string path, uint processId = 1)
        => new EventRecord(64, processId, new Dictionary<string, object> { ["FileObject"] = fileObject, ["OpenPath"] = path });

    /// <summary>cleanup, delete, rename, or setinfo:&lt;class&gt; on a file object.</summary>
    public static IEventRecord Record(string step, ulong fileObject, uint processId = 1)
    {
        var properties = new Dictionary<string, object> { ["FileObject"] = fileObject };
        var parts = step.Split(':');
        if (parts.Length == 2)
        {
            properties["InfoClass"] = uint.Parse(parts[1]);
        }

        // Any step name not in this mapping throws, which points at a typo in the test data.
        byte opcode = parts[0] switch { "cleanup" => 65, "setinfo" => 69, "delete" => 70, "rename" => 71, _ => throw new ArgumentException(step) };
        return new EventRecord(opcode, processId, properties);
    }
}

/// <summary>A prefilter that is ready and lets through only the given SHA-1 hashes.</summary>
internal sealed class FakePrefilter(params byte[][] hashes) : IHashPrefilter
{
    public string FilterName => "test";

    public Task WaitUntilReadyAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task LoadAsync(Stream source, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Compares byte by byte against each listed hash. With no hashes, every file is rejected.
    /// </summary>
    public bool IsLikelyMatch(ReadOnlySpan<byte> sha1Hash)
    {
        foreach (var hash in hashes)
        {
            if (sha1Hash.SequenceEqual(hash))
            {
                return true;
            }
        }

        return false;
    }
}

internal sealed class FileActivityFolder : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("file-activity-");

    /// <summary>
    /// Overwrites any file of the same name and returns its full path.
    /// </summary>
    public string Write(string name, byte[] content)
    {
        var path = Path.Join(_folder.FullName, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    public string PathOf(string name) => Path.Join(_folder.FullName, name);

    public void Dispose() => _folder.Delete(recursive: true);

    /// <summary>JPEG magic followed by seeded random bytes.</summary>
    public static byte[] Jpeg(int size, int seed = 1)
    {
        // A fixed seed gives the same bytes and the same SHA-1 every time. A different seed gives
        // different content and a different hash.
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        bytes[0] = 0xFF;
        bytes[1] = 0xD8;
        bytes[2] = 0xFF;
        return bytes;
    }

    public static byte[] Sha1(byte[] content) => SHA1.HashData(content);
}

internal static class FileActivityHost
{
    /// <summary>The service's registrations for file activity, with a fake kernel trace and hash prefilter.</summary>
    public static ServiceProvider Build(IKernelTrace trace, IHashPrefilter prefilter, Dictionary<string, string?>? settings = null)
    {
        // Optional settings become configuration, for example the DeviceTwin process filter keys.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? []).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddMetrics();
        services.AddSingleton<ScannerMetrics>();
        services.AddSingleton(TimeProvider.System);
        services.AddOptions<ScanningOptions>();
        services.AddSingleton<FileScanStage>();
        services.AddSingleton<IFileMonitorProvider, FileMonitorProvider>();
        services.AddMonitorWindows(configuration);
        // Registered after AddMonitorWindows. Since the container resolves the last registration
        // of a type, these take precedence over any earlier trace or prefilter registration.
        services.AddSingleton(trace);
        services.AddSingleton(prefilter);
        return services.BuildServiceProvider();
    }

    public static async Task<List<TraceFileEvent>> RunTraceAsync(ServiceProvider services)
    {
        var events = new List<TraceFileEvent>();
        // RunAsync returns once the trace ends, and each event reaches the list through the
        // callback.
        await services.GetRequiredService<Monitor.Abstraction.Services.ITraceRunner>().RunAsync(events.Add, CancellationToken.None);
        return events;
    }

    /// <summary>Scans the events one after another and returns the matches.</summary>
    public static async Task<List<HashMatch>> ScanAsync(ServiceProvider services, params FileSystemEvent[] events)
    {
        var input = Channel.CreateUnbounded<FileSystemEvent>();
        foreach (var fileEvent in events)
        {
            input.Writer.TryWrite(fileEvent);
        }
        // Completing the writer lets the stage finish after the last event.
        input.Writer.Complete();

        var (output, completion) = services.GetRequiredService<FileScanStage>().Start(input.Reader, 16, 1, CancellationToken.None);
        // Awaiting completion before reading means the output already holds every match.
        await completion;
        var matches = new List<HashMatch>();
        await foreach (var match in output.ReadAllAsync())
        {
            matches.Add(match);
        }

        return matches;
    }
}
