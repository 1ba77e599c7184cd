namespace Monitor.Abstraction.Pipeline;

/// <summary>
/// Cross-PID content-hash → source-path correlation cache. Captures
/// "the last access seen on this PID's FILE_OBJECT was a Tier 0 read
/// at ts T from path P." A subsequent write from a DIFFERENT PID with
/// a content hash that matches an entry within the configured "use"
/// window upgrades the write's Confidence to <see cref="Models.FileActionConfidence.High"/>.
/// </summary>
public interface ICopyCorrelationCache
{
    /// <summary>
    /// Records that process <paramref name="pid"/> read a file at
    /// <paramref name="path"/> with content hashing to
    /// <paramref name="hash"/> at UTC ticks <paramref name="ticks"/>.
    /// Idempotent — repeated calls with the same key just refresh the
    /// underlying entry's timestamp.
    /// </summary>
    void Store(string hash, uint pid, string path, long ticks);

    /// <summary>
    /// Looks up a matching entry for a write candidate. Returns true
    /// (and writes <paramref name="sourcePath"/>) when there's a prior
    /// entry for <paramref name="hash"/> with a DIFFERENT pid whose
    /// timestamp falls within <paramref name="window"/> of
    /// <paramref name="nowTicks"/>.
    ///
    /// <para>Returns false when no match — including the same-PID case
    /// (an app reading its own already-written file shouldn't synthesise
    /// a Copy attribution).</para>
    /// </summary>
    bool TryGetCopy(string hash, uint pid, long nowTicks, TimeSpan window, out string sourcePath);
}
