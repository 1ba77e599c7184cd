namespace Monitor.Abstraction.Models;

/// <summary>
/// File activity reported by the native file-watcher driver. This is
/// the raw event shape consumed by
/// <see cref="ProcessIdentity.RegisterAsync"/> and the downstream upload
/// and persistence pipelines.
/// </summary>
/// <param name="ProcessId">OS process id of the actor performing the operation.</param>
/// <param name="FileObject">
/// Kernel <c>FILE_OBJECT*</c> address; the direct key for kernel-side
/// handle reinjection on close.
/// </param>
/// <param name="FilePath">Resolved file path. May be empty for <see cref="FileEventType.Close"/> of an unhooked <c>FILE_OBJECT</c>.</param>
/// <param name="Timestamp">Wall-clock time of event observation, converted from the file watcher's FILETIME.</param>
/// <param name="ProcessName">Short executable name; null if the device didn't capture it.</param>
/// <param name="UserId">Numeric UID where applicable; null on Windows.</param>
/// <param name="SidBytes">
/// SID bytes of the owning process token. The device populates this
/// at create / rename / close when user-mode registration has not
/// already done so.
/// </param>
/// <param name="PreviousPath">Pre-rename path for <see cref="FileEventType.Rename"/>; null otherwise.</param>
/// <param name="EventType">Coarse action the event represents (<see cref="FileEventType"/>).</param>
/// <param name="Confidence">
/// Confidence in <see cref="EventType"/>. Independent of whether the
/// corresponding access was allowed — only reflects how reliably the
/// event identifies the user's intended action.
/// </param>
public readonly record struct TraceFileEvent(
    uint ProcessId,
    ulong FileObject,
    string FilePath,
    DateTime Timestamp,
    string? ProcessName = null,
    uint? UserId = null,
    byte[]? SidBytes = null,
    string? PreviousPath = null,
    FileEventType EventType = FileEventType.Close,
    FileActionConfidence Confidence = FileActionConfidence.Unknown);

/// <summary>
/// Coarse file activity categories used throughout the monitor stack.
/// Driver states map cleanly onto this set: Create (IRP_MJ_CREATE
/// succeeded), Close (IRP_MJ_CLEANUP seen), Rename, Copy, Delete.
/// </summary>
public enum FileEventType
{
    /// <summary>Action was not categorisable from ProcId evidence alone. Wire enum value 0.</summary>
    Unknown,

    /// <summary>Read-only open. Pre-existing semantic — kernel no longer emits these (Tier 0 reads are dropped).</summary>
    Open,

    /// <summary>The process opened the file for write and brought it into existence (IRP_MJ_CREATE succeeded).</summary>
    Create,

    /// <summary>The process closed a write handle on the file (IRP_MJ_CLEANUP seen). Tier 0 reads never produce a Close.</summary>
    Close,

    /// <summary>The file's path changed via SET_INFORMATION with a non-null FileName — generic rename, recycle bin move-out, or restore.</summary>
    Rename,

    /// <summary>The file was created via user-mode COPYFILE_ENGINE or CopyFile2 — the current FILE_OBJECT carries the system-owned tag (captured for correlation; not shipped).</summary>
    Copy,

    /// <summary>The file was deleted via DISPOSITION_INFO with DeleteFile=TRUE and committed via Cleanup with FO_FILE_MODIFIED (captured for correlation; not shipped).</summary>
    Delete,
}

/// <summary>
/// How much confidence the device has that the recorded operation
/// reflects what the user actually did. Independent of whether the
/// access was allowed at the time (an Allowed Medium event is still
/// "the user did it, we just couldn't confirm"). Wire values lock the
/// proto contract.
/// </summary>
public enum FileActionConfidence
{
    /// <summary>The device had no basis for assigning a confidence tier.</summary>
    Unknown = 0,

    /// <summary>Ambiguous evidence — fallback path hit (no proc-info self-publish on the event, e.g. Tier 0 fallback or cross-process POSIX rename).</summary>
    Medium = 1,

    /// <summary>Direct evidence — the device authoritatively observed the close/rename with proc-info self-published.</summary>
    High = 2,
}
