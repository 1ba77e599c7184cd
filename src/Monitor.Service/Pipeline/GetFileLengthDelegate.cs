using Microsoft.Win32.SafeHandles;

namespace Monitor.Pipeline;

internal delegate long GetFileLengthDelegate(SafeFileHandle handle);
