/*
 * Shapes the device-to-cloud detection message that System.Text.Json writes: one device, then one
 * event per payload, each carrying the process, file, session users and detection context.
 * Required members must be set at construction.
 */
using System.Text.Json.Serialization;
using Monitor.Abstraction.Models;

namespace Monitor.Telemetry.D2C;

/// <summary>
/// Device-to-cloud detection message: the device and one event for each path a file was seen at.
/// </summary>
internal sealed record D2cEnvelope
{
    public required D2cDevice Device { get; init; }

    public required IReadOnlyList<D2cEvent> Events { get; init; }
}

internal sealed record D2cDevice
{
    public required string MachineName { get; init; }
}

internal sealed record D2cEvent
{
    public required D2cProcess Process { get; init; }

    public required D2cFile File { get; init; }

    public required FileEventType EventType { get; init; }

    /// <summary>
    /// Not required, so the enum's default value is sent when it is not set.
    /// </summary>
    public FileActionConfidence Confidence { get; init; }

    public required DateTime Timestamp { get; init; }

    public required D2cSession Session { get; init; }

    public required DetectionContext Detection { get; init; }
}

internal sealed record D2cFile
{
    public required string Sha1 { get; init; }

    public required string Path { get; init; }

    /// <summary>
    /// Omitted from the JSON when null. Every other null member is written out explicitly as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PreviousPath { get; init; }

    public required long Size { get; init; }

    /// <summary>
    /// Required but nullable: the builder must assign it, yet null is allowed and is serialized as
    /// null.
    /// </summary>
    public required StorageDeviceInfo? Storage { get; init; }
}

internal sealed record D2cProcess
{
    public required string Name { get; init; }

    /// <summary>
    /// Required but nullable, like Storage: set explicitly, and it may be null.
    /// </summary>
    public required string? Path { get; init; }

    public required D2cUser User { get; init; }
}

internal sealed record D2cUser
{
    public required string Username { get; init; }

    public required string Domain { get; init; }

    public required string Id { get; init; }
}

/// <summary>The users with an interactive session on the device when the file was seen.</summary>
internal sealed record D2cSession
{
    public required IReadOnlyList<D2cUser> Users { get; init; }
}
