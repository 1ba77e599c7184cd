using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Monitor.Configuration;

/// <summary>
/// Extension methods for adding the device-twin configuration source to an <see cref="IConfigurationBuilder"/>.
/// </summary>
internal static class DeviceTwinConfigurationExtensions
{
    /// <summary>
    /// Section key used when the caller passes no prefix.
    /// </summary>
    private const string DefaultSectionPrefix = "DeviceTwin";

    /// <summary>
    /// Adds the device-twin configuration source.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="persistPath">File path used for on-disk persistence.</param>
    /// <param name="loggerFactory">Logger factory.</param>
    /// <param name="sectionPrefix">Optional configuration section key (default "DeviceTwin").</param>
    /// <returns>The created configuration provider instance.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="builder"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="persistPath"/> is <see langword="null"/> or whitespace.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="loggerFactory"/> is <see langword="null"/>.</exception>
    internal static DeviceTwinConfigurationProvider AddDeviceTwin(
        this IConfigurationBuilder builder,
        string persistPath,
        ILoggerFactory loggerFactory,
        string sectionPrefix = DefaultSectionPrefix)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentException.ThrowIfNullOrWhiteSpace(persistPath);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        // The source is given this same instance, so the returned reference is the provider the
        // built configuration reads from.
        DeviceTwinConfigurationProvider provider = new(persistPath, sectionPrefix, loggerFactory.CreateLogger<DeviceTwinConfigurationProvider>());
        builder.Add(new DeviceTwinConfigurationSource(provider));
        // Returned so the caller can keep a handle on the registered provider after the
        // configuration is built.
        return provider;
    }
}
