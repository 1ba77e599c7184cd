namespace Monitor.Services;

/// <summary>Reported twin properties for an applied Bloom filter, under the desired property's name.</summary>
internal sealed record BloomFilterReportedProperties(string? BloomFilterUrl);
