using Microsoft.Extensions.Configuration;

namespace Monitor.Configuration;

/// <summary>
/// Wraps an existing <see cref="DeviceTwinConfigurationProvider"/> as an
/// <see cref="IConfigurationSource"/> so it can participate in the host configuration chain
/// without creating a new provider instance.
/// </summary>
internal sealed class DeviceTwinConfigurationSource(DeviceTwinConfigurationProvider provider) : IConfigurationSource
{
    /// <summary>
    /// Returns the same provider on every Build, so all built configurations share its data and
    /// reload notifications.
    /// </summary>
    public IConfigurationProvider Build(IConfigurationBuilder builder) => provider;
}
