namespace Monitor.Configuration;

/// <summary>
/// Configuration options for native scanning behavior.
/// </summary>
internal sealed class ScanningOptions
{
    public long MinFileSizeBytes { get; init; } = 10 * 1024;                // 10 KB minimum
    /// <summary>
    /// The L suffix keeps this product long if the multiplier grows.
    /// </summary>
    public long MaxFileSizeBytes { get; init; } = 50L * 1024 * 1024;        // 50 MB maximum
}
