namespace Monitor.Abstraction.Queue;

/// <summary>
/// Row shape for the disk-backed alert queue. The Id is the event's
/// dedup key, PayloadJson carries the alert members without
/// the WorkstationId envelope (the writer stamps the workstation on
/// every send), and EnqueuedAt is the original event time used to
/// trim entries past the retention age.
/// </summary>
public sealed record QueuedAlert
{
    /// <summary>Caller-supplied per-event identifier. Treated as a dedup key by the queue backend.</summary>
    public required Guid Id { get; init; }

    /// <summary>Serialised event payload (without <c>WorkstationId</c>) — writer owns the envelope.</summary>
    public required string PayloadJson { get; init; }

    /// <summary>UTC time the alert was originally generated; used by retention trimming.</summary>
    public required DateTimeOffset EnqueuedAt { get; init; }
}
