/*
 * Wraps another storage-device info provider with an in-memory cache, usually with one entry per
 * volume. Each entry is keyed by a caller-supplied key or else by the path's root. A lookup
 * returns an unexpired entry under the lock. Otherwise it drops the stale entry, calls the
 * fallback provider outside the lock, and stores any non-null result. The entry's lifetime depends
 * on whether the device type is removable. CleanupExpiredEntries prunes stale entries when called.
 */
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;
using Monitor.Windows.Storage;

namespace Monitor.Windows.Caching;

internal sealed class StorageMetadataCache : IStorageDeviceInfoProvider
{
    private readonly IStorageDeviceInfoProvider _fallback;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _removableTtl;
    private readonly TimeSpan _fixedTtl;
    private readonly Func<string, string>? _cacheKeySelector;
    /// <summary>
    /// Keys compare case-insensitively, so "C:\" and "c:\" share one entry.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();

    internal StorageMetadataCache(
        IStorageDeviceInfoProvider fallback,
        TimeProvider timeProvider,
        TimeSpan removableTtl,
        TimeSpan fixedTtl)
        : this(
            fallback,
            timeProvider,
            removableTtl,
            fixedTtl,
            null)
    {
    }

    internal StorageMetadataCache(
        IStorageDeviceInfoProvider fallback,
        TimeProvider timeProvider,
        TimeSpan removableTtl,
        TimeSpan fixedTtl,
        Func<string, string>? cacheKeySelector = null)
    {
        ArgumentNullException.ThrowIfNull(fallback);
        ArgumentNullException.ThrowIfNull(timeProvider);
        // Lifetimes must be strictly positive. A zero lifetime would make every new entry expire
        // at once.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(removableTtl, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(fixedTtl, TimeSpan.Zero);

        _fallback = fallback;
        _timeProvider = timeProvider;
        _removableTtl = removableTtl;
        _fixedTtl = fixedTtl;
        _cacheKeySelector = cacheKeySelector;
    }

    public StorageDeviceInfo? GetStorageDeviceInfo(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        var cacheKey = GetCacheKey(filePath);
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return null;
        }

        // The time is read once, before the fallback call, so a new entry's lifetime counts from
        // the start of the lookup.
        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            if (_entries.TryGetValue(cacheKey, out var cached))
            {
                // An entry at exactly its expiration time counts as expired, which matches the <=
                // test in CleanupExpiredEntries.
                if (cached.ExpirationUtc > now)
                {
                    return cached.Metadata;
                }

                _entries.Remove(cacheKey);
            }
        }

        // The lock is not held here, so a slow device query does not block other callers. Two
        // concurrent misses on one key may both query, and the last write wins.
        var metadata = _fallback.GetStorageDeviceInfo(filePath);
        // Null results are not cached, so a failed lookup is retried on every call.
        if (metadata is null)
        {
            return null;
        }

        // For example, with a removable lifetime of 30 seconds and a fixed lifetime of 10 minutes,
        // a removable drive is re-queried after 30 seconds and a fixed disk after 10 minutes.
        var ttl = IsRemovable(metadata) ? _removableTtl : _fixedTtl;
        var expirationUtc = now + ttl;
        lock (_gate)
        {
            _entries[cacheKey] = new CacheEntry(metadata, expirationUtc);
        }

        return metadata;
    }

    internal void CleanupExpiredEntries()
    {
        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            // The keys are copied to an array first, because a Dictionary cannot be modified while
            // it is being enumerated.
            foreach (var key in _entries
                         .Where(entry => entry.Value.ExpirationUtc <= now)
                         .Select(entry => entry.Key)
                         .ToArray())
            {
                _entries.Remove(key);
            }
        }
    }

    private static bool IsRemovable(StorageDeviceInfo metadata)
    {
        return string.Equals(metadata.Type, "Removable", StringComparison.OrdinalIgnoreCase);
    }

    private string? GetCacheKey(string filePath)
    {
        // A null or blank result from the selector falls through to the default root-based key.
        var cacheKey = _cacheKeySelector?.Invoke(filePath);
        if (!string.IsNullOrWhiteSpace(cacheKey))
        {
            return cacheKey;
        }

        return GetDefaultCacheKey(filePath);
    }

    private static string? GetDefaultCacheKey(string filePath)
    {
        var normalized = VolumePathResolver.NormalizeLookupPath(filePath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        var root = Path.GetPathRoot(normalized);
        // For example, "C:\Data\a.txt" yields "C:\". A path with no root uses the whole normalized
        // path as its key.
        return string.IsNullOrWhiteSpace(root) ? normalized : root;
    }

    private sealed record CacheEntry(StorageDeviceInfo Metadata, DateTimeOffset ExpirationUtc);
}
