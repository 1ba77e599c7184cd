using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Monitor.Abstraction;
using Monitor.Abstraction.Queue;

namespace Monitor.Queue;

/// <summary>
/// File-backed <see cref="IAlertQueue"/>. Each entry is one file, named by key, containing the encrypted, serialized
/// <see cref="QueuedAlert"/>. File permissions on the queue directory are a host-provisioning concern and are not
/// set here.
/// </summary>
internal sealed partial class PersistentAlertQueue : IAlertQueue
{
    private readonly string _queueDirectory;
    private readonly int _maxEntries;
    private readonly IAlertQueueEncryption _encryption;
    private readonly ScannerMetrics _metrics;
    private readonly ILogger<PersistentAlertQueue> _logger;

    public PersistentAlertQueue(
        string queueDirectory, IAlertQueueEncryption encryption, ScannerMetrics metrics, int maxEntries = 10000,
        ILogger<PersistentAlertQueue>? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(queueDirectory);
        ArgumentNullException.ThrowIfNull(encryption);
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxEntries);
        // The queue lives in its own subdirectory of the given directory.
        _queueDirectory = Path.Join(queueDirectory, "queue");
        _encryption = encryption;
        _metrics = metrics;
        _maxEntries = maxEntries;
        _logger = logger ?? NullLogger<PersistentAlertQueue>.Instance;

        try
        {
            // Failure is rethrown as InvalidOperationException, so construction fails rather than
            // the first Enqueue.
            Directory.CreateDirectory(_queueDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"Cannot create alert queue directory '{_queueDirectory}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Every file in the folder is counted, with no name filter. The count is 0 if the folder has
    /// since been removed.
    /// </summary>
    public int Count => Directory.Exists(_queueDirectory) ? Directory.GetFiles(_queueDirectory).Length : 0;

    /// <summary>
    /// Writes the alert under a fresh GUID key and evicts the oldest entries if the queue exceeds its bound.
    /// Throws <see cref="IOException"/> if the file write fails (disk full / I/O error).
    /// </summary>
    public string Enqueue(QueuedAlert alert)
    {
        ArgumentNullException.ThrowIfNull(alert);
        // The key is a GUID without hyphens, 32 hex characters. It is both the file name and the
        // key handed back to callers.
        var key = Guid.NewGuid().ToString("N");
        var json = JsonSerializer.SerializeToUtf8Bytes(alert);
        var blob = _encryption.Encrypt(json);
        var path = Path.Join(_queueDirectory, key);
        try
        {
            // The file is written directly under its final name. A write cut short leaves a file
            // that fails decryption, and PeekBatch then deletes it as corrupt.
            File.WriteAllBytes(path, blob);
        }
        catch (IOException)
        {
            _metrics.QueueWriteFailed();
            throw;
        }
        // Eviction runs after the write, so the new entry counts toward the bound. Eviction
        // failures are logged, not thrown.
        EvictIfNecessary();
        return key;
    }

    /// <summary>
    /// Nothing is removed for returned entries; callers Acknowledge each key. Only unreadable
    /// entries are deleted here.
    /// </summary>
    public IReadOnlyList<(QueuedAlert alert, string queueKey)> PeekBatch(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        if (!Directory.Exists(_queueDirectory))
        {
            return Array.Empty<(QueuedAlert, string)>();
        }

        // FIFO by enqueue timestamp = the file's CreationTimeUtc (stamped at write), tie-broken by the GUID
        // filename. (The persisted QueuedAlert carries no timestamp, so the file creation time is the ordering signal.)
        var files = Directory.GetFiles(_queueDirectory)
            .Select(f => (Path: f, Stamp: File.GetCreationTimeUtc(f)))
            .OrderBy(x => x.Stamp)
            .ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Path)
            .ToArray();

        var batch = new List<(QueuedAlert, string)>();
        foreach (var file in files)
        {
            // The limit is checked before reading, so at most count files are returned. Corrupt
            // files that were deleted do not count toward it.
            if (batch.Count >= count)
            {
                break;
            }
            byte[] blob;
            try
            {
                blob = File.ReadAllBytes(file);
            }
            catch (FileNotFoundException)
            {
                // Raced with Acknowledge/eviction — the file is already gone; skip without counting it corrupt.
                continue;
            }
            QueuedAlert? alert;
            try
            {
                alert = JsonSerializer.Deserialize<QueuedAlert>(_encryption.Decrypt(blob));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Corrupt JSON, an undecodable file, or a decryption failure on tampered ciphertext.
                if (ex is CryptographicException)
                {
                    _metrics.QueueEntryCorrupt();
                }
                else
                {
                    _metrics.QueueFileCorrupt();
                }
                // File.Delete does not throw when the file is already gone.
                File.Delete(file);
                continue;
            }
            // A JSON literal null deserializes to null without throwing, so it needs its own
            // check.
            if (alert is null)
            {
                _metrics.QueueFileCorrupt();
                File.Delete(file);
                continue;
            }
            // The key is the bare file name, matching what Enqueue returned.
            batch.Add((alert, Path.GetFileName(file)));
        }
        return batch;
    }

    /// <summary>
    /// An unknown key is ignored, because File.Delete does not throw for a missing file.
    /// </summary>
    public void Acknowledge(string queueKey)
    {
        // Named by the queue key only — deleting it must never touch any other file in the directory.
        File.Delete(Path.Join(_queueDirectory, queueKey));
    }

    /// <summary>Deletes the oldest entries (creation time ascending) while the queue exceeds its bound.</summary>
    private void EvictIfNecessary()
    {
        try
        {
            var files = Directory.GetFiles(_queueDirectory);
            if (files.Length <= _maxEntries)
            {
                return;
            }
            var ordered = files
                .Select(f => (Path: f, Stamp: File.GetCreationTimeUtc(f)))
                .OrderBy(x => x.Stamp)
                .ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Path)
                .ToArray();
            // With maxEntries 10000 and 10003 files, excess is 3, so the three oldest files are
            // deleted.
            var excess = ordered.Length - _maxEntries;
            for (var i = 0; i < excess; i++)
            {
                File.Delete(ordered[i]);
                _metrics.QueueEntryEvicted();
            }
        }
        catch (Exception ex)
        {
            // A failure stops eviction partway. The remaining excess is handled on the next
            // Enqueue.
            LogQueueEvictionFailed(_logger, ex);
            _metrics.QueueEvictionFailed();
        }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning,
        Message = "Queue eviction failed — queue may not shrink as expected.")]
    private static partial void LogQueueEvictionFailed(ILogger logger, Exception ex);
}
