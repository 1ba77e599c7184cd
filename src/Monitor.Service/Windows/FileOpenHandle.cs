using Microsoft.Win32.SafeHandles;
using Monitor.Abstraction;

namespace Monitor.Windows;

/// <summary>
/// Opens a file for asynchronous reading, sharing read, write and delete so that a file another process still writes
/// can be read; null when it can't be opened (gone, a directory, access denied).
/// </summary>
internal sealed class FileOpenHandle : IFileOpenHandle
{
    public SafeFileHandle? OpenRead(string path)
    {
        try
        {
            // FileShare.Delete also lets the owning process delete or rename the file while this
            // handle is open. The handle is opened for asynchronous I/O.
            return File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.Asynchronous);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
