using System.Diagnostics;
using System.Runtime.InteropServices;
using Monitor.Abstraction;
using Microsoft.Extensions.Logging;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;

namespace Monitor.Windows.Caching;

/// <summary>
/// Decorates an <see cref="IProcessInfoProvider"/> with a Start/Stop-driven
/// cache that closes the short-lived-process race against <c>OpenProcess</c>.
///
/// Architecture:
/// - Process-Start ETW events populate the cache with full identity (name,
///   SID, session id, optionally image path).
/// - Process-Stop ETW events record <see cref="Entry.ExitedAt"/>; the entry
///   stays in the cache for a configurable grace period so callers querying
///   shortly after exit still see the metadata.
/// - <see cref="GetProcessInfo"/> serves cache hits without touching kernel
///   APIs. On cache miss, falls back to the inner provider.
/// - <see cref="TryUpdateImagePath"/> lets the consumer backfill ImagePath via
///   an out-of-band QueryFullProcessImageName call without blocking the parser.
/// </summary>
internal sealed partial class ProcessStateCache(
    IProcessInfoProvider fallback,
    ScannerMetrics metrics,
    ILogger<ProcessStateCache> logger,
    int maxCapacity = 4096,
    long gracePeriodMs = 60_000,
    Func<uint, bool>? isAlive = null) : IProcessInfoProvider, IDisposable
{
    private int _maxCapacity = maxCapacity;
    private long _gracePeriodMs = gracePeriodMs;

    private readonly IProcessInfoProvider _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
    private readonly ScannerMetrics _metrics = metrics ?? throw new ArgumentNullException(nameof(metrics));
    private readonly ILogger<ProcessStateCache> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    /// <summary>
    /// The liveness check can be injected; by default it calls OpenProcess.
    /// </summary>
    private readonly Func<uint, bool> _isAlive = isAlive ?? (static pid => ProcessIsAlive(pid));

    /// <summary>
    /// NoRecursion means a holder of the lock must not call a method that takes it again. This is
    /// why the Resolve methods run only after GetProcessInfo has released its read lock.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new(LockRecursionPolicy.NoRecursion);
    private readonly Dictionary<uint, Entry> _entries = [];

    /// <summary>
    /// Immutable record: updates replace the dictionary value with a copy, so an entry read under
    /// the lock stays unchanged after the lock is released.
    /// </summary>
    private sealed record Entry(
        string Name,
        byte[]? SidBytes,
        uint? SessionId,
        string? ImagePath,
        bool ImagePathQueried,
        long? ExitedAt,
        long StartedAt);

    /// <summary>
    /// Records a Process-Start event. <paramref name="sidBytes"/> is the raw
    /// SID from the kernel ETW SubjectUserSid field; an empty span is
    /// interpreted as <c>NULL</c>. <paramref name="sessionId"/> is the kernel
    /// session identifier (0 = system session, >0 = interactive sessions).
    /// </summary>
    public void OnProcessStart(uint pid, string name, byte[]? sidBytes, long now, string? imagePath = null, uint? sessionId = null)
    {
        _lock.EnterWriteLock();
        try
        {
            // Expired exits are removed first, so capacity eviction runs only if the cache is
            // still full.
            EvictStale(now);

            if (_entries.Count >= _maxCapacity)
            {
                EvictByCapacity();
            }

            // An empty SID is stored as null, the same as a missing one.
            byte[]? normalizedSid = sidBytes is { Length: 0 } ? null : sidBytes;
            string? normalizedImagePath = string.IsNullOrWhiteSpace(imagePath) ? null : imagePath;
            // A start for a known pid replaces the whole entry, including its exit time, so a
            // reused pid starts fresh. An image path given at start counts as already queried.
            _entries[pid] = new Entry(name, normalizedSid, sessionId, normalizedImagePath, ImagePathQueried: normalizedImagePath != null, ExitedAt: null, now);
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    public bool? IsSessionZero(uint pid)
    {
        _lock.EnterReadLock();
        try
        {
            // Null means unknown: either there is no entry, or the start was recorded without a
            // session id.
            return _entries.TryGetValue(pid, out var entry) && entry.SessionId is { } sid
                ? sid == 0
                : null;
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    /// <summary>
    /// Records a Process-Stop event. The entry is kept for the grace period
    /// so late <see cref="GetProcessInfo"/> queries still find it.
    /// </summary>
    public void OnProcessExit(uint pid, long now)
    {
        _lock.EnterWriteLock();
        try
        {
            // A stop for a pid with no cached entry is ignored.
            if (_entries.TryGetValue(pid, out var entry))
            {
                // Setting ImagePathQueried also makes GetProcessInfo answer from cache, with no
                // fallback lookup for this entry.
                _entries[pid] = entry with
                {
                    ExitedAt = now,
                    ImagePathQueried = true, // Process already gone; future backfill is pointless
                };
            }
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Best-effort backfill of the cached image path. Skipped under contention
    /// (the next event will try again).
    /// </summary>
    public void TryUpdateImagePath(uint pid, string imagePath)
    {
        // A zero timeout never blocks; if any reader or writer holds the lock, this update is
        // dropped.
        if (!_lock.TryEnterWriteLock(0))
        {
            return;
        }

        try
        {
            if (!_entries.TryGetValue(pid, out var entry))
            {
                return;
            }
            // The first recorded result wins; once queried, even a null path is kept.
            if (entry.ImagePathQueried)
            {
                return;
            }

            // A blank path is still marked as queried, so it is not looked up again.
            string? normalized = string.IsNullOrWhiteSpace(imagePath) ? null : imagePath;
            _entries[pid] = entry with { ImagePath = normalized, ImagePathQueried = true };
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    public ProcessInfo? GetProcessInfo(uint pid)
    {
        Entry? cachedEntry = null;
        _lock.EnterReadLock();
        try
        {
            if (_entries.TryGetValue(pid, out Entry? entry))
            {
                _metrics.TraceProcCacheHit();

                // Answered from cache when a path is known or a lookup is no longer useful.
                // Otherwise the fallback is asked after the read lock is released.
                if (entry.ImagePath != null || entry.ImagePathQueried)
                {
                    return new ProcessInfo(pid, entry.Name, entry.SidBytes, entry.ImagePath);
                }

                // The snapshot's StartedAt lets ResolveCachedEntry detect that the pid was
                // restarted while the lock was not held.
                cachedEntry = entry;
            }
            else
            {
                _metrics.TraceProcCacheMiss();
            }
        }
        finally
        {
            _lock.ExitReadLock();
        }

        if (cachedEntry != null)
        {
            return ResolveCachedEntry(pid, cachedEntry);
        }

        return ResolveCacheMiss(pid);
    }

    /// <summary>
    /// Removes entries whose grace period has expired. O(n) over the cache,
    /// acceptable because Process-Start events are low-frequency relative to
    /// network events.
    /// </summary>
    private void EvictStale(long now)
    {
        List<uint>? stale = null;
        foreach ((uint pid, Entry entry) in _entries)
        {
            // Only exited entries expire here; a running process stays however old it is until
            // capacity eviction removes it.
            if (entry.ExitedAt is { } exitAt && now - exitAt >= _gracePeriodMs)
            {
                stale ??= [];
                stale.Add(pid);
            }
        }
        if (stale is null)
        {
            return;
        }
        foreach (uint pid in stale)
        {
            _ = _entries.Remove(pid);
            _metrics.TraceProcCacheEviction();
        }
    }

    /// <summary>
    /// Reclaims space when the cache is at capacity. First removes entries
    /// whose process is no longer alive, then evicts the oldest started
    /// entries until the cache has room for one more entry. Called under lock.
    /// </summary>
    private void EvictByCapacity()
    {
        // Pass 1: remove entries whose PIDs no longer exist in the kernel
        // process list (catches processes that exited without an ETW
        // Process-Stop being received).
        List<uint>? dead = null;
        foreach ((uint pid, Entry entry) in _entries)
        {
            if (entry.ExitedAt is not null)
            {
                continue; // already marked as exited; normal grace-eviction path handles it
            }
            try
            {
                if (!_isAlive(pid))
                {
                    dead ??= [];
                    dead.Add(pid);
                }
            }
            catch (Exception ex)
            {
                // OpenProcess is blocked (antivirus, privileges, etc.).
                // Log for diagnostics and treat as alive — let LRU decide.
                LogEvictionCheckFailed(_logger, pid, ex);
            }
        }
        if (dead != null)
        {
            foreach (uint pid in dead)
            {
                _ = _entries.Remove(pid);
                _metrics.TraceProcCacheEviction();
            }
        }

        // Pruning dead pids may free enough room, in which case no started entry is evicted.
        if (_entries.Count < _maxCapacity)
        {
            return;
        }

        // Pass 2: LRU by StartedAt — still at cap after pruning dead entries.
        int toRemove = _entries.Count - _maxCapacity + 1;
        // Removes just enough of the oldest-started entries to leave room for one insert: with
        // 4096 entries and a cap of 4096, one is removed. Exited entries still in their grace
        // period can be removed here too.
        foreach (uint pid in _entries.OrderBy(static kv => kv.Value.StartedAt).Take(toRemove).Select(static kv => kv.Key).ToList())
        {
            _ = _entries.Remove(pid);
            _metrics.TraceProcCacheEviction();
        }
    }

    private static bool ProcessIsAlive(uint pid)
    {
        // Limited query access is enough to tell whether the pid exists.
        using var handle = OpenProcess(ProcessQueryLimitedInformation, inheritHandle: false, pid);
        if (!handle.IsInvalid)
        {
            return true;
        }

        int error = Marshal.GetLastWin32Error();
        // Only invalid-parameter and not-found mean the pid is gone; any other error, such as
        // access denied, counts as alive.
        return error != ErrorInvalidParameter && error != ErrorNotFound;
    }

    public void Dispose() => _lock.Dispose();

    private ProcessInfo? ResolveCachedEntry(uint pid, Entry cachedEntry)
    {
        // Runs without the lock, so the entry may change or disappear before the write lock is
        // taken.
        ProcessInfo? fallbackInfo = _fallback.GetProcessInfo(pid);
        if (fallbackInfo is { ImagePath: { } imagePath } && !string.IsNullOrWhiteSpace(imagePath))
        {
            ProcessInfo? updated = null;
            _lock.EnterWriteLock();
            try
            {
                // If the entry is gone or was replaced by a new start with the same pid, the
                // fallback data is returned and not written into the newer entry.
                if (!_entries.TryGetValue(pid, out Entry? latest) || latest.StartedAt != cachedEntry.StartedAt)
                {
                    return fallbackInfo;
                }

                // Another thread stored a path in the meantime; its value wins over the
                // fallback's.
                if (latest.ImagePath != null)
                {
                    return new ProcessInfo(pid, latest.Name, latest.SidBytes, latest.ImagePath);
                }

                _entries[pid] = latest with
                {
                    ImagePath = fallbackInfo.Value.ImagePath,
                    ImagePathQueried = true
                };

                updated = new ProcessInfo(pid, latest.Name, latest.SidBytes, fallbackInfo.Value.ImagePath);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
            return updated;
        }

        // The fallback gave no path: cached data is returned and ImagePathQueried stays false, so
        // the next query asks again.
        return new ProcessInfo(pid, cachedEntry.Name, cachedEntry.SidBytes, cachedEntry.ImagePath);
    }

    private ProcessInfo? ResolveCacheMiss(uint pid)
    {
        ProcessInfo? info = _fallback.GetProcessInfo(pid);
        if (info == null)
        {
            return null;
        }

        ProcessInfo? result = null;
        _lock.EnterWriteLock();
        try
        {
            byte[]? normalizedSid = info.Value.SidBytes is { Length: 0 } ? null : info.Value.SidBytes;
            string? normalizedImagePath = string.IsNullOrWhiteSpace(info.Value.ImagePath) ? null : info.Value.ImagePath;

            // Another thread may have added the pid while the fallback ran without the lock.
            if (_entries.TryGetValue(pid, out Entry? existing))
            {
                if (existing.ExitedAt.HasValue)
                {
                    // For an exited process, the fallback's name, SID and path replace the cached
                    // ones, while session, exit time and start time are kept.
                    _entries[pid] = new Entry(info.Value.Name, normalizedSid, existing.SessionId, normalizedImagePath, ImagePathQueried: true, ExitedAt: existing.ExitedAt, existing.StartedAt);
                    result = info;
                }
                else if (existing.ImagePathQueried || existing.ImagePath != null)
                {
                    // A live entry with a known or already-queried path wins over the fallback
                    // result.
                    result = new ProcessInfo(pid, existing.Name, existing.SidBytes, existing.ImagePath);
                }
                else
                {
                    // A live entry still lacking a path: the fallback result is returned without
                    // being cached.
                    return info;
                }
            }
            else
            {
                // Stored as queried so later hits skip the fallback, with no session id. StartedAt
                // uses Environment.TickCount64, so callers' now values must come from the same
                // clock for the LRU order and grace checks to line up.
                _entries[pid] = new Entry(info.Value.Name, normalizedSid, SessionId: null, normalizedImagePath, ImagePathQueried: true, ExitedAt: null, Environment.TickCount64);
            }
        }
        finally
        {
            _lock.ExitWriteLock();
        }
        // Result stays null only after a fresh insert, in which case the fallback info is
        // returned.
        return result ?? info;
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int ErrorInvalidParameter = 87;
    private const int ErrorNotFound = 1168;

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(
        uint desiredAccess,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandle,
        uint processId);

    [LoggerMessage(
        EventId = 1,
        Level = LogLevel.Debug,
        Message = "Failed to check if process {Pid} is alive during cache eviction.")]
    private static partial void LogEvictionCheckFailed(ILogger logger, uint pid, Exception ex);
}
