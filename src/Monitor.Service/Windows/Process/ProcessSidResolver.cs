/*
 * Opens the process with limited query rights, then its token, reads the TOKEN_USER information
 * and copies the user's SID into a byte array. Native buffers and handles are released on every
 * path. A missing library or entry point yields null, not an exception.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Monitor.Abstraction.Providers;
using Monitor.Windows.Internal;

namespace Monitor.Windows.Process;

/// <summary>SID bytes of a process's token user; null when the process or its token can't be opened.</summary>
internal sealed class ProcessSidResolver : IProcessSidResolver
{
    public byte[]? TryGetSidBytes(uint processId)
    {
        try
        {
            // An invalid handle or a token that won't open gives null; the token is only disposed
            // once it has been opened.
            using var process = NativeMethods.OpenProcess(NativeMethods.ProcessQueryLimitedInformation, false, processId);
            if (process.IsInvalid || !NativeMethods.OpenProcessToken(process, NativeMethods.TokenQuery, out var token))
            {
                return null;
            }

            using (token)
            {
                // The first call, with a zero-length buffer, only fills length with the size
                // TOKEN_USER needs, and the second call reads into a buffer of that size.
                NativeMethods.GetTokenInformation(token, NativeMethods.TokenUser, 0, 0, out var length);
                var buffer = Marshal.AllocHGlobal((int)length);
                try
                {
                    if (!NativeMethods.GetTokenInformation(token, NativeMethods.TokenUser, buffer, length, out _))
                    {
                        return null;
                    }

                    // TOKEN_USER starts with the pointer to the user's SID.
                    var sid = new SecurityIdentifier(Marshal.ReadIntPtr(buffer));
                    // The SID is copied into managed bytes before the finally block frees the
                    // buffer it points into, so the returned array stays valid after that.
                    var bytes = new byte[sid.BinaryLength];
                    sid.GetBinaryForm(bytes, 0);
                    return bytes;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
