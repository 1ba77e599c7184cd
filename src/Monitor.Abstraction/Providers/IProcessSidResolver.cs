/*
 * Gets a process's SID as raw bytes by process id, or null when unavailable.
 */
using Monitor.Abstraction.Models;

namespace Monitor.Abstraction.Providers;

public interface IProcessSidResolver
{
    byte[]? TryGetSidBytes(uint processId);
}
