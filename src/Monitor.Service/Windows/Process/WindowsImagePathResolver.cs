/*
 * Opens the process with limited-query access and asks the OS for its full image path in a buffer
 * of 1024 characters. Any failure returns false with the path left empty, including a process that
 * can't be opened, a failed query and a missing native library or entry point.
 */
using Monitor.Windows.Internal;

namespace Monitor.Windows.Process;

/// <summary>Full image path of a process through QueryFullProcessImageName; false when the process can't be opened.</summary>
internal sealed class WindowsImagePathResolver : IWindowsImagePathResolver
{
    public bool TryGetImagePath(uint processId, out string imagePath)
    {
        imagePath = string.Empty;
        try
        {
            using var process = NativeMethods.OpenProcess(NativeMethods.ProcessQueryLimitedInformation, false, processId);
            if (process.IsInvalid)
            {
                return false;
            }

            var buffer = new char[1024];
            // The size goes in as the buffer's capacity in characters and comes back as the number
            // of characters written, without the terminator, so the string built below holds
            // exactly the path.
            var size = (uint)buffer.Length;
            if (!NativeMethods.QueryFullProcessImageName(process, 0, buffer, ref size))
            {
                return false;
            }

            imagePath = new string(buffer, 0, (int)size);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }
}
