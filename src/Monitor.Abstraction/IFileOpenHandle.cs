using Microsoft.Win32.SafeHandles;

namespace Monitor.Abstraction;

/// <summary>
/// Opens a file for reading and hands back the raw OS handle.
/// </summary>
public interface IFileOpenHandle
{
    /// <summary>Opens <paramref name="path"/> for reading.</summary>
    SafeFileHandle OpenRead(string path);
}
