/*
 * Looks up ProcessInfo by numeric process id; null means no information was returned.
 */
using Monitor.Abstraction.Models;

namespace Monitor.Abstraction.Providers;

public interface IProcessInfoProvider
{
    ProcessInfo? GetProcessInfo(uint processId);
}
