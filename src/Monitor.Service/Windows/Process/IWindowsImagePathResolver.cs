/*
 * Resolves a process ID to its executable image path and reports success as a boolean.
 */
namespace Monitor.Windows.Process;

internal interface IWindowsImagePathResolver
{
    bool TryGetImagePath(uint processId, out string imagePath);
}
