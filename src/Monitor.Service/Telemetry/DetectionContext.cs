/*
 * Record carrying a required detection type string.
 */
namespace Monitor.Telemetry;

internal sealed record DetectionContext
{
    public required string Type { get; init; }
}
