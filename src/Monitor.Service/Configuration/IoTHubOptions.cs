namespace Monitor.Configuration;

/// <summary>
/// Extended IoT Hub options that includes enrollment configuration.
/// </summary>
internal sealed class IoTHubOptions
{
    /// <summary>
    /// Defaults to 120 minutes, that is two hours.
    /// </summary>
    public int MetricsIntervalMinutes { get; init; } = 120;
    public string? IdScope { get; init; }
    public string? RegistrationId { get; init; }
    public string? GroupKeyBase64 { get; init; }
}
