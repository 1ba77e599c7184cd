namespace Monitor.Abstraction.Models;

/// <summary>
/// One filesystem operation attributed to a process. Concrete
/// implementations adapt platform-specific notification sources
/// (Windows <c>FileSystemWatcher</c>, macOS FSEvents,
/// ETW file providers) into this shared shape so the upload pipeline
/// doesn't care where each event came from.
/// </summary>
public class FileSystemEvent
{
    /// <summary>OS process id of the actor performing the operation. Used to look up owner SID and image path.</summary>
    public uint ProcessId { get; set; }

    /// <summary>Resolved file path the operation acted on (canonicalised; symlinks resolved on platforms that need it).</summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>Coarse action the event represents — drives downstream alert categorisation.</summary>
    public FileEventType EventType { get; set; } = FileEventType.Close;

    /// <summary>Wall-clock time of event observation, UTC.</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>Short executable name at the time of the operation; null if the process has since exited.</summary>
    public string? ProcessName { get; set; }

    /// <summary>Numeric UID for the owning process when the platform exposes it (POSIX <c>geteuid()</c>); null on Windows.</summary>
    public uint? UserId { get; set; }

    /// <summary>For rename events, the pre-rename file path; null otherwise.</summary>
    public string? PreviousPath { get; set; }

    /// <summary>SID bytes of the owning process token, if <see cref="ProcessIdentity.RegisterAsync"/> successfully captured one.</summary>
    public byte[]? SidBytes { get; set; }

    /// <summary>How much confidence we have that the recorded operation reflects what the user actually did.</summary>
    public FileActionConfidence Confidence { get; set; }
}
