namespace Monitor.Abstraction.Models;

/// <summary>
/// Captured attributes of a process at the moment we registered it.
/// Stored once per PID and shared by every file-system event attributed
/// to that process; populated by <see cref="ProcessIdentity.RegisterAsync"/>
/// and read back via <see cref="ProcessIdentity.GetOrRegister"/>.
/// </summary>
/// <param name="ProcessId">OS process identifier.</param>
/// <param name="Name">Short executable name (no path).</param>
/// <param name="SidBytes">
/// Binary form of the process owner's SID, or <c>null</c> if the
/// OpenProcessToken/GetTokenInformation dance failed (process exited,
/// insufficient rights, etc.).
/// </param>
public readonly record struct ProcessInfo(
    uint ProcessId,
    string Name,
    byte[]? SidBytes,
    string? ImagePath = null);
