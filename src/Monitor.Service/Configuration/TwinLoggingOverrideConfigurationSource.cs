using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;

namespace Monitor.Configuration;

/// <summary>
/// Config source that builds a new <see cref="TwinLoggingOverrideConfigurationProvider"/>
/// against the current builder each time it is built.
/// </summary>
internal sealed class TwinLoggingOverrideConfigurationSource : IConfigurationSource
{
    /// <inheritdoc />
    public IConfigurationProvider Build(IConfigurationBuilder builder) => new TwinLoggingOverrideConfigurationProvider(builder);
}
