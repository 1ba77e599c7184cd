namespace Monitor.Abstraction.Pipeline;

/// <summary>
/// No-op default. Every Try* returns false and Store does nothing,
/// so no cross-PID copy attribution is ever made.
///
/// <para>Apps that don't need cross-PID correlation (smoke tests,
/// early-stage integrations) get this without thinking about it.</para>
/// </summary>
public sealed class NullCopyCorrelationCache : ICopyCorrelationCache
{
    /// <inheritdoc cref="ICopyCorrelationCache.Store"/>
    public void Store(string hash, uint pid, string path, long ticks)
    {
        // No-op by design — the Null* variant exists for callers that
        // don't want the use-after-copy attribution path to light up.
    }

    /// <inheritdoc cref="ICopyCorrelationCache.TryGetCopy"/>
    public bool TryGetCopy(string hash, uint pid, long nowTicks, TimeSpan window, out string sourcePath)
    {
        // Always miss. `out sourcePath = string.Empty` rather than null
        // so the out value stays non-null even on a miss.
        sourcePath = string.Empty;
        // Every hash, pid and window misses here, so no write is ever upgraded to High confidence
        // through copy correlation, and the same-PID rule is never reached.
        return false;
    }
}
