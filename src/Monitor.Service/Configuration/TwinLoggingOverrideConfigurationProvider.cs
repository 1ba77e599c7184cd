using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace Monitor.Configuration;

/// <summary>
/// Configuration provider that maps <c>DeviceTwin:Logging:*</c> keys onto
/// <c>Logging:*</c>. Placed after <c>appsettings.json</c> in the builder chain, it overrides
/// the appsettings logging config per key when the device twin has a matching entry; any
/// twin subsection left absent falls through to whatever appsettings/environment provides.
/// </summary>
internal sealed class TwinLoggingOverrideConfigurationProvider : IConfigurationProvider, IDisposable
{
    private const string SourcePrefix = "DeviceTwin:Logging:";
    private const string TargetPrefix = "Logging:";

    private readonly IConfigurationBuilder _builder;
    private IConfiguration? _root;
    private ConfigurationReloadToken _reloadToken = new();

    internal TwinLoggingOverrideConfigurationProvider(IConfigurationBuilder builder)
    {
        _builder = builder;
    }

    public void Load()
    {
        // Build a private configuration root over every other registered source, then
        // dispose the previous one.
        var previousRoot = _root as IDisposable;
        // Its own source is excluded; otherwise the inner root would contain this provider again.
        // Sources are rebuilt on every Load, so the root reflects current data.
        _root = new ConfigurationRoot([.. _builder.Sources
            .Where(s => s is not TwinLoggingOverrideConfigurationSource)
            .Select(s => s.Build(_builder))]);
        // The old root is disposed only after the new one is assigned, so TryGet never reads a
        // disposed root.
        previousRoot?.Dispose();
    }

    public bool TryGet(string key, out string? value)
    {
        if (_root is null || !key.StartsWith(TargetPrefix, StringComparison.OrdinalIgnoreCase))
        {
            value = null;
            return false;
        }

        // For example, "Logging:LogLevel:Default" reads "DeviceTwin:Logging:LogLevel:Default".
        var sourceKey = SourcePrefix + key[TargetPrefix.Length..];
        value = _root[sourceKey];
        // Returning false when the key is absent lets the value from appsettings or the
        // environment stand.
        return value is not null;
    }

    // Logging:* is owned by the twin, so a mutation from elsewhere in the chain is ignored.
    public void Set(string key, string? value) { }

    public IChangeToken GetReloadToken() => _reloadToken;

    public IEnumerable<string> GetChildKeys(
        IEnumerable<string> earlierKeys,
        string? parentPath)
    {
        // Appending the delimiter makes "Logging" match the "Logging:" prefix while "LoggingX"
        // does not.
        if (_root is null || !(parentPath + ConfigurationPath.KeyDelimiter).StartsWith(TargetPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return earlierKeys;
        }

        // Drilling into Logging:<parent> descends into DeviceTwin:Logging:<parent>.
        var twinPrefix = parentPath is null
            ? SourcePrefix
            : SourcePrefix + (parentPath + ConfigurationPath.KeyDelimiter)[TargetPrefix.Length..];

        // This takes the next segment below the prefix. For example,
        // "DeviceTwin:Logging:LogLevel:Default" under parent "Logging" gives "LogLevel".
        var childKeys = _root.AsEnumerable()
            .Where(kv => kv.Key.StartsWith(twinPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key[twinPrefix.Length..].Split(ConfigurationPath.KeyDelimiter[0])[0])
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        return earlierKeys.Concat(childKeys).OrderBy(k => k, StringComparer.OrdinalIgnoreCase);
    }

    public void Dispose() => (_root as IDisposable)?.Dispose();
}
