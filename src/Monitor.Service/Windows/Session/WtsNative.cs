/*
 * Wraps the session enumeration and per-session queries of the terminal-services API for the local
 * server handle 0. Each native result is copied into managed values before the OS buffer is
 * released with WTSFreeMemory. Query holds the shared shape of the per-session lookups: if the
 * call fails or the native library is missing, it yields default, which the public methods turn
 * into null or Down.
 */
using System.Runtime.InteropServices;
using Monitor.Windows.Internal;

namespace Monitor.Windows.Session;

/// <summary>One terminal-services session.</summary>
internal readonly record struct WtsSessionInfo(uint SessionId);

/// <summary>
/// Terminal-services session queries on the local server. When the OS call fails: no sessions (false), null names,
/// <see cref="WtsConnectState.Down"/>.
/// </summary>
internal sealed class WtsNative : IWtsNative
{
    public bool EnumerateSessions(out WtsSessionInfo[] sessions)
    {
        sessions = [];
        try
        {
            // The reserved argument must be 0 and the version 1. The OS allocates the array and
            // returns its address in buffer, with the entry count in count.
            if (!NativeMethods.WTSEnumerateSessions(0, 0, 1, out var buffer, out var count))
            {
                return false;
            }

            try
            {
                var size = Marshal.SizeOf<NativeMethods.WtsSessionInfoNative>();
                sessions = new WtsSessionInfo[count];
                for (var i = 0; i < count; i++)
                {
                    // The entries sit back to back in the OS buffer, so entry i starts i times the
                    // struct size past its start.
                    var native = Marshal.PtrToStructure<NativeMethods.WtsSessionInfoNative>(buffer + (i * size));
                    sessions[i] = new WtsSessionInfo(native.SessionId);
                }
            }
            finally
            {
                NativeMethods.WTSFreeMemory(buffer);
            }

            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    public string? QueryUserName(uint sessionId) => Query(sessionId, NativeMethods.WtsUserName, Marshal.PtrToStringUni);

    public string? QueryDomainName(uint sessionId) => Query(sessionId, NativeMethods.WtsDomainName, Marshal.PtrToStringUni);

    /// <summary>
    /// The reader's result is cast to a nullable value so that the type argument is nullable. A
    /// failed query then gives null, and that becomes Down rather than the enum's zero value.
    /// </summary>
    public WtsConnectState QueryConnectState(uint sessionId)
        => Query(sessionId, NativeMethods.WtsConnectState, buffer => (WtsConnectState?)Marshal.ReadInt32(buffer)) ?? WtsConnectState.Down;

    private static T? Query<T>(uint sessionId, int infoClass, Func<nint, T?> read)
    {
        try
        {
            if (!NativeMethods.WTSQuerySessionInformation(0, sessionId, infoClass, out var buffer, out _))
            {
                return default;
            }

            try
            {
                // Read runs before the finally frees the buffer, so the string or int is copied
                // out while the memory is still valid.
                return read(buffer);
            }
            finally
            {
                NativeMethods.WTSFreeMemory(buffer);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return default;
        }
    }
}
