using System.Diagnostics.CodeAnalysis;

using Monitor.Abstraction.Models;
using Monitor.Detection;

namespace Monitor.Pipeline;

/// <summary>
/// A filesystem event whose payload's hash matched a configured
/// detection rule. Carries the captured event metadata so downstream
/// consumers don't need to re-fetch from history.
/// </summary>
/// <remarks>
/// Immutable by C# convention: every member is declared with <c>init</c>,
/// so the bag is populated once at construction and never mutated.
/// </remarks>
internal sealed record HashMatch
{
    /// <summary>Full path of the file whose bytes matched.</summary>
    public required string FilePath { get; init; }

    /// <summary>PID the OS reported for the operation.</summary>
    public required uint ProcessId { get; init; }

    /// <summary>Best-effort process name.</summary>
    public required string ProcessName { get; init; }

    /// <summary>Best-effort full process image path.</summary>
    public required string ProcessPath { get; init; }

    /// <summary>Local user component of the operation's security context.
    /// Empty when the token query failed.</summary>
    public required string UserName { get; init; }

    /// <summary>Domain component of the operation's security context. Empty
    /// when the token query failed.</summary>
    public required string UserDomain { get; init; }

    /// <summary>Security identifier (S-1-... form) of the operation's
    /// security context. Empty when the token query failed.</summary>
    public required string UserSid { get; init; }

    /// <summary>UTC timestamp of the underlying event.</summary>
    public required DateTime Timestamp { get; init; }

    /// <summary>Source path for cross-path moves; empty otherwise.</summary>
    public required string PreviousPath { get; init; }

    /// <summary>Signature the matching file's bytes identified as.</summary>
    public required FileMagicKind Kind { get; init; }

    /// <summary>Coarse media family for the match.</summary>
    public required MediaCategory Category { get; init; }

    /// <summary>40-hex-char SHA1 digest of the bytes that matched.</summary>
    public required string Sha1Hex { get; init; }

    /// <summary>Total size of the file on disk in bytes at the moment
    /// the operation fired.</summary>
    public required long FileSizeBytes { get; init; }

    /// <summary>Lifecycle event class from the corresponding
    /// filesystem event — Create, Modify, Delete, Move, Copy, or
    /// Attribute.</summary>
    public required FileEventType EventType { get; init; }

    /// <summary>
    /// Confidence of blacklist match against the operation that produced
    /// this record — independent of the resulting verdict (see
    /// <see cref="FileActionConfidence"/> doc for the layering rationale).
    /// Optional; left at the enum's default value when not set.
    /// </summary>
    public FileActionConfidence Confidence { get; init; }
}
