// Stand-in for krabsetw's KernelTrace (Microsoft.O365.Security.ETW): the Windows kernel event trace can't be had here.
// Start watches the folder named by the environment variable ETW_STANDIN_DIR, recursively, and reports each file
// written (or renamed into place) there to the enabled FileInitIoProvider as one FileIo create record (FileObject,
// OpenPath) followed by a cleanup record with the same FileObject, once no further event for that path has come for
// half a second (its writer is done with it), as the real trace gives one pair per closed write handle; the process
// id is 0 (a folder watch can't tell the writer) and no process records are raised. Without the variable it reports
// nothing. Start blocks until Stop.
using System.Collections.Concurrent;
using Microsoft.O365.Security.ETW.Kernel;

namespace Microsoft.O365.Security.ETW;

/// <summary>A kernel event trace session.</summary>
public sealed class KernelTrace : IDisposable
{
    private const byte OpcodeCreate = 64;
    private const byte OpcodeCleanup = 65;
    private const long QuietMilliseconds = 500;

    private readonly List<KernelProvider> _providers = [];
    private readonly ConcurrentDictionary<string, long> _written = new();
    private readonly CancellationTokenSource _stopped = new();
    private FileSystemWatcher? _watcher;
    private ulong _lastFileObject;

    public void Enable(KernelProvider provider) => _providers.Add(provider);

    /// <summary>Raises the records of the watched folder on this thread until <see cref="Stop"/>.</summary>
    public void Start()
    {
        var folder = Environment.GetEnvironmentVariable("ETW_STANDIN_DIR");
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
            _watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
            _watcher.Created += OnWritten;
            _watcher.Changed += OnWritten;
            _watcher.Renamed += (sender, e) => _written.TryRemove(e.OldFullPath, out _);
            _watcher.Renamed += OnWritten;
            _watcher.EnableRaisingEvents = true;
        }

        while (!_stopped.Token.WaitHandle.WaitOne(100))
        {
            foreach (var (path, lastEvent) in _written)
            {
                if (Environment.TickCount64 - lastEvent < QuietMilliseconds || !_written.TryRemove(KeyValuePair.Create(path, lastEvent)))
                {
                    continue;
                }

                var fileObject = ++_lastFileObject;
                Raise(new EventRecord(OpcodeCreate, 0, new Dictionary<string, object> { ["FileObject"] = fileObject, ["OpenPath"] = path }));
                Raise(new EventRecord(OpcodeCleanup, 0, new Dictionary<string, object> { ["FileObject"] = fileObject }));
            }
        }
    }

    public void Stop() => _stopped.Cancel();

    public void Dispose()
    {
        Stop();
        _watcher?.Dispose();
    }

    private void OnWritten(object sender, FileSystemEventArgs e) => _written[e.FullPath] = Environment.TickCount64;

    private void Raise(IEventRecord record)
    {
        foreach (var provider in _providers.OfType<FileInitIoProvider>())
        {
            provider.Raise(record);
        }
    }
}
