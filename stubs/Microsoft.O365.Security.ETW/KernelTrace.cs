// Stand-in for krabsetw's KernelTrace (Microsoft.O365.Security.ETW): the Windows kernel event trace can't be had here.
// Start watches the folder named by the environment variable ETW_STANDIN_DIR, recursively, and reports each file
// written (or renamed into place) there to the enabled FileInitIoProvider as a FileIo create record (FileObject,
// OpenPath) followed by a cleanup record with the same FileObject; the process id is 0 (a folder watch can't tell the
// writer) and no process records are raised. Without the variable it reports nothing. Start blocks until Stop.
using System.Threading.Channels;
using Microsoft.O365.Security.ETW.Kernel;

namespace Microsoft.O365.Security.ETW;

/// <summary>A kernel event trace session.</summary>
public sealed class KernelTrace : IDisposable
{
    private const byte OpcodeCreate = 64;
    private const byte OpcodeCleanup = 65;

    private readonly List<KernelProvider> _providers = [];
    private readonly Channel<string> _written = Channel.CreateUnbounded<string>();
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
            _watcher.Renamed += OnWritten;
            _watcher.EnableRaisingEvents = true;
        }

        var reader = _written.Reader;
        while (reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
        {
            while (reader.TryRead(out var path))
            {
                var fileObject = ++_lastFileObject;
                Raise(new EventRecord(OpcodeCreate, 0, new Dictionary<string, object> { ["FileObject"] = fileObject, ["OpenPath"] = path }));
                Raise(new EventRecord(OpcodeCleanup, 0, new Dictionary<string, object> { ["FileObject"] = fileObject }));
            }
        }
    }

    public void Stop() => _written.Writer.TryComplete();

    public void Dispose()
    {
        Stop();
        _watcher?.Dispose();
    }

    private void OnWritten(object sender, FileSystemEventArgs e) => _written.Writer.TryWrite(e.FullPath);

    private void Raise(IEventRecord record)
    {
        foreach (var provider in _providers.OfType<FileInitIoProvider>())
        {
            provider.Raise(record);
        }
    }
}
