/*
 * Immutable records that gather one file detection into a single object: the process, file,
 * device, event type, time, active users and detection context. Members marked required must be
 * set in the object initializer, or the code does not compile.
 */
using Monitor.Abstraction.Models;


namespace Monitor.Telemetry
{
    internal sealed record DetectionPayload
    {
        public required ProcessEventPayload Process { get; init; }
        public required FilePayload File { get; init; }
        public required FileEventType EventType { get; init; }
        /// <summary>
        /// This is not required, so if it is left unset it holds the enum's default value.
        /// </summary>
        public FileActionConfidence Confidence { get; init; }
        public required DevicePayload Device { get; init; }
        public required DateTime Timestamp { get; init; }
        /// <summary>
        /// This defaults to an empty array, so leaving it out gives no users rather than null.
        /// </summary>
        public IReadOnlyList<UserPayload> ActiveUsers { get; init; } = Array.Empty<UserPayload>();
        public required DetectionContext Detection { get; init; }
    }

    internal sealed record DevicePayload
    {
        public required string MachineName { get; init; }
    }

    internal sealed record FilePayload
    {
        public required string Sha1 { get; init; }
        public required string Filename { get; init; }
        public required string Path { get; init; }
        public string? PreviousPath { get; init; }
        public required long Size { get; init; }
        public StorageDeviceInfo? Storage { get; init; }
    }
}
