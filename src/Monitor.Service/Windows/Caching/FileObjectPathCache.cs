using Monitor.Abstraction.Models;
using System.Runtime.CompilerServices;

namespace Monitor.Windows.Caching;

/// <summary>
/// Fixed-size hash table keyed by FileObject pointer.
///
/// Collision resolution: if the slot is occupied by a different key, the old
/// entry is evicted (last-write-wins). Entries older than the staleness
/// window are treated as empty, so stale pointers from reused memory are
/// never returned.
/// </summary>
internal sealed class FileObjectPathCache
{
    private struct Entry
    {
        public ulong FileObject;
        public FileObjectPathState State;
    }

    internal struct FileObjectPathState
    {
        public string Path;
        public FileEventType EventType;
        public FileActionConfidence Confidence;
        public string? PreviousPath;
        public long TimestampTicks;
    }

    private readonly Entry[] _entries;
    private readonly long _windowMilliseconds;
    private readonly int _mask;

    /// <param name="capacity">
    /// Must be a power of 2 (required for the mask indexing below).
    /// </param>
    /// <param name="windowMilliseconds">
    /// How long an entry is valid. Entries older than this are treated as empty.
    /// </param>
    public FileObjectPathCache(int capacity, long windowMilliseconds)
    {
        // A power of two makes capacity - 1 an all-ones mask, e.g. 1024 gives 0x3FF, so a slot is
        // hash & mask.
        if ((capacity & (capacity - 1)) != 0)
            throw new ArgumentException("Capacity must be a power of 2.", nameof(capacity));

        _entries = new Entry[capacity];
        // The now values passed to every method must use the same unit as windowMilliseconds,
        // since they are compared against it directly.
        _windowMilliseconds = windowMilliseconds;
        _mask = capacity - 1;
    }

    /// <summary>
    /// Maps a FileObject pointer to a table slot via a multiplicative hash and
    /// a right-shift. The multiplication spreads nearby pointer values across
    /// different slots; the shift right by 48 keeps the top 16 bits, which
    /// carry the most entropy after multiplication, so the low bits that are
    /// often zero due to alignment are not relied on. The result is masked to
    /// fit the power-of-2 table size.
    /// </summary>
    private static int HashSlot(ulong fileObject, int mask)
    {
        // The multiplication wraps modulo 2^64; unchecked keeps it from throwing in a checked
        // build.
        var hash = unchecked(fileObject * 11400714819323198485UL);
        // The shifted value lies in 0..65535, so only slots below 65,536 are reachable whatever
        // the capacity.
        return unchecked((int)(hash >> 48) & mask);
    }

    /// <summary>
    /// Stores the path for a file object, overwriting whatever occupies its slot.
    /// </summary>
    /// <returns>True when caching replaced a different file object.</returns>
    public bool Set(ulong fileObject, string filePath, long now)
    {
        var slot = HashSlot(fileObject, _mask);
        ref var entry = ref _entries[slot];
        // This is a collision only when a different, still-fresh object is displaced; a FileObject
        // of 0 marks an empty slot, and overwriting an empty or stale slot returns false.
        var collision = entry.FileObject != 0 && entry.FileObject != fileObject
            && (now - entry.State.TimestampTicks) <= _windowMilliseconds;
        entry.FileObject = fileObject;
        entry.State.Path = filePath;
        // Set always restarts the state as a high-confidence Create with no previous path.
        entry.State.EventType = FileEventType.Create;
        entry.State.Confidence = FileActionConfidence.High;
        entry.State.PreviousPath = null;
        entry.State.TimestampTicks = now;
        return collision;
    }

    public bool TrySetInformation(ulong fileObject, FileEventType eventType, FileActionConfidence confidence, long now)
    {
        var slot = HashSlot(fileObject, _mask);
        ref var entry = ref _entries[slot];
        // Only a live entry for this exact object is updated. Refreshing its timestamp extends its
        // window.
        if (entry.FileObject != fileObject || (now - entry.State.TimestampTicks) > _windowMilliseconds)
            return false;

        entry.State.EventType = eventType;
        entry.State.Confidence = confidence;
        // On a rename the current Path becomes PreviousPath while Path stays unchanged; any other
        // event type clears PreviousPath.
        entry.State.PreviousPath = eventType == FileEventType.Rename ? entry.State.Path : null;
        entry.State.TimestampTicks = now;
        return true;
    }

    public bool TryGet(ulong fileObject, long now, out string? filePath)
    {
        if (TryGetState(fileObject, now, out var state))
        {
            filePath = state.Path;
            return true;
        }

        // On a miss the out value is empty, not null, despite the nullable type.
        filePath = string.Empty;
        return false;
    }

    public bool TryGetState(ulong fileObject, long now, out FileObjectPathState state)
    {
        var slot = HashSlot(fileObject, _mask);
        if (_entries[slot].FileObject == fileObject
            && (now - _entries[slot].State.TimestampTicks) <= _windowMilliseconds)
        {
            state = _entries[slot].State;
            // Each entry is returned at most once; a second lookup for the same object misses
            // until Set stores it again.
            _entries[slot] = default; // evict on read
            return true;
        }

        state = default;
        state.Path = string.Empty;
        return false;
    }
}
