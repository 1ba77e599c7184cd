/*
 * Immutable process description whose name, path and user must all be set at construction.
 */
namespace Monitor.Telemetry;

internal sealed record ProcessEventPayload
{
    public required string Name { get; init; }

    public required string Path { get; init; }

    public required UserPayload User { get; init; }
}
