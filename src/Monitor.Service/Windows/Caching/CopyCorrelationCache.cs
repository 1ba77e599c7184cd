/*
 * Remembers the source path and time of a copy for each content hash and process id pair, so a
 * later event for the same pair can be matched within a time window. Store and TryGetCopy share
 * one lock, and Store drops the entry with the smallest timestamp once 512 keys are held.
 */
using Monitor.Abstraction.Pipeline;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Monitor.Windows.Caching;

/// <summary>
/// Bounded correlation cache keyed by content hash and process id.
///
/// When the capacity is reached the oldest entry is evicted. Lookups only
/// succeed when the stored entry lies within the requested time window.
/// </summary>
public sealed class CopyCorrelationCache : ICopyCorrelationCache
{
    private const int MaxCapacity = 512;

    private readonly object _gate = new();

    private readonly Dictionary<(string Hash, uint Pid), Entry> _entries = new();

    public void Store(string hash, uint pid, string path, long ticks)
    {
        ArgumentException.ThrowIfNullOrEmpty(hash, nameof(hash));
        ArgumentException.ThrowIfNullOrEmpty(path, nameof(path));

        lock (_gate)
        {
            var key = (hash, pid);
            // Eviction runs only when a new key would grow the table. Overwriting an existing key
            // keeps the count the same, so the count never exceeds MaxCapacity.
            if (!_entries.ContainsKey(key) && _entries.Count >= MaxCapacity)
            {
                EvictOldest();
            }

            _entries[key] = new Entry(path, ticks);
        }
    }

    public bool TryGetCopy(
        string hash,
        uint pid,
        long nowTicks,
        TimeSpan window,
        out string? sourcePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(hash, nameof(hash));
        ArgumentOutOfRangeException.ThrowIfLessThan(window, TimeSpan.Zero, nameof(window));

        lock (_gate)
        {
            if (_entries.TryGetValue((hash, pid), out var entry))
            {
                // A negative delta misses, so an entry stamped after nowTicks is never returned.
                // For example, an entry stored at 1000 with a 600-tick window hits at 1500 (delta
                // 500) and misses at 1700 (delta 700).
                var delta = nowTicks - entry.TimestampTicks;
                if (delta >= 0 && delta <= window.Ticks)
                {
                    sourcePath = entry.SourcePath;
                    return true;
                }
            }
        }

        // A miss leaves any expired entry in place.
        sourcePath = string.Empty;
        return false;
    }

    private void EvictOldest()
    {
        (string Hash, uint Pid) oldestKey = default;
        var found = false;
        var oldestTicks = long.MaxValue;
        // This is a linear scan, and ties keep the first entry enumerated.
        foreach (var (key, entry) in _entries)
        {
            if (!found || entry.TimestampTicks < oldestTicks)
            {
                oldestTicks = entry.TimestampTicks;
                oldestKey = key;
                found = true;
            }
        }

        if (found)
        {
            _entries.Remove(oldestKey);
        }
    }

    private readonly record struct Entry(string SourcePath, long TimestampTicks);
}
