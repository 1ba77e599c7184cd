/*
 * Identity of one user: name, domain and id.
 */
namespace Monitor.Telemetry;

internal sealed record UserPayload
{
    public required string Username { get; init; }

    public required string Domain { get; init; }

    public required string Id { get; init; }
}
