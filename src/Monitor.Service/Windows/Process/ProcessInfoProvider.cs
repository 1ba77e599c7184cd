using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;

namespace Monitor.Windows.Process;

/// <summary>
/// Name, image path and owner SID of a running process; null when its image path can't be had (process gone or not
/// openable). Sits behind <see cref="Caching.ProcessStateCache"/>.
/// </summary>
internal sealed class ProcessInfoProvider(
    IWindowsImagePathResolver imagePathResolver,
    IProcessSidResolver sidResolver) : IProcessInfoProvider
{
    public ProcessInfo? GetProcessInfo(uint processId)
    {
        if (!imagePathResolver.TryGetImagePath(processId, out var imagePath))
        {
            return null;
        }

        // The SID is looked up separately and may be null even when the path resolved. Name is the
        // file part, e.g. C:\Windows\notepad.exe gives notepad.exe.
        return new ProcessInfo(processId, Path.GetFileName(imagePath), sidResolver.TryGetSidBytes(processId), imagePath);
    }
}
