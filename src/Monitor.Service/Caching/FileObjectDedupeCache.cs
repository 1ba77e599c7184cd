namespace Monitor.Caching;

internal sealed class FileObjectDedupeCache
{
    private readonly ulong[] _keys;
    private readonly long[] _timestamps;
    private readonly long _windowMilliseconds;
    private readonly int _mask;

    public FileObjectDedupeCache(int capacity, long windowMilliseconds)
    {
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
    /// Returns true when the same (processId, fileObject) pair was reported within the
    /// window, in which case the caller should skip downstream work. Otherwise records
    /// the key and timestamp so subsequent events for the same pair are suppressed until
    /// the window elapses.
    /// </summary>
    public bool ShouldSkip(uint processId, ulong fileObject, long now)
    {
        // XORing the process id into the high 32 bits keeps one file object from different
        // processes distinct.
        var key = fileObject ^ ((ulong)processId << 32);
        var index = (int)((key * 0x9E3779B97F4A7C15L) >> 48) & _mask;

        // Same inclusive window as FileHashDedupeCache; a hit does not refresh the timestamp.
        if (_keys[index] == key && (now - _timestamps[index]) <= _windowMilliseconds)
        {
            return true;
        }

        // One entry per slot: a different key landing here evicts the previous one.
        _keys[index] = key;
        _timestamps[index] = now;
        return false;
    }
}
