using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Monitor.Configuration;

/// <summary>Initialization parameters for the Bloom filter.</summary>
internal sealed class BloomFilterOptions
{
    /// <summary>Persisted local file path for the Bloom filter contents.</summary>
    public string? LocalPath { get; init; }

    /// <summary>Optional URL for the authoritative Bloom filter source.</summary>
    public string? BloomFilterUrl { get; init; }

    /// <summary>
    /// Seed string for the Bloom filter hash.
    /// </summary>
    public string? Seed { get; init; }
}
