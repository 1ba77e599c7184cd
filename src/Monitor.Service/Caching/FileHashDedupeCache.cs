namespace Monitor.Caching;

internal sealed class FileHashDedupeCache
{
    private readonly ulong[] _keys;
    private readonly long[] _timestamps;
    private readonly long _windowMilliseconds;
    private readonly int _mask;

    public FileHashDedupeCache(int capacity, long windowMilliseconds)
    {
        // Index masking with capacity - 1 only works for a power of two.
        if ((capacity & (capacity - 1)) != 0)
        {
            throw new ArgumentException("Capacity must be a power of 2.", nameof(capacity));
        }

        _keys = new ulong[capacity];
        _timestamps = new long[capacity];
        _windowMilliseconds = windowMilliseconds;
        _mask = capacity - 1;
    }

    /// <summary>
    /// Returns true when the same (processId, filePath, fileSize) was reported within the
    /// window, in which case the caller should skip downstream work. Otherwise records the
    /// key and timestamp so subsequent identical events are suppressed until the window elapses.
    /// </summary>
    public bool ShouldSkip(uint processId, string filePath, long fileSize, long now)
    {
        var key = HashKey(processId, filePath, fileSize);
        // Only the product's top 16 bits, after masking, choose the slot.
        var index = (int)((key * 0x9E3779B97F4A7C15L) >> 48) & _mask;

        // A hit keeps the old timestamp: with window 1000 and a record at 5000, events up to 6000
        // are skipped and 6001 records anew.
        if (_keys[index] == key && (now - _timestamps[index]) <= _windowMilliseconds)
        {
            return true;
        }

        _keys[index] = key;
        _timestamps[index] = now;
        return false;
    }

    private static ulong HashKey(uint processId, string filePath, long fileSize)
    {
        // String hash codes are randomized per process, so keys only match within one run.
        var pathHash = (ulong)filePath.GetHashCode(StringComparison.OrdinalIgnoreCase);
        return pathHash ^ ((ulong)processId << 32) ^ unchecked((ulong)fileSize);
    }
}
