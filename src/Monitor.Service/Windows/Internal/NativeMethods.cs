/*
 * Source-generated Win32 imports used for session lookups, device-path mapping, volume
 * information, process image paths and token SIDs. SetLastError lets callers read the Win32 error
 * after a failed call. Buffers returned by the WTS functions belong to the caller and must be
 * released with WTSFreeMemory.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Monitor.Windows.Internal;

/// <summary>
/// Win32 functions the Windows providers call. Off Windows the libraries are missing and each call throws
/// <see cref="DllNotFoundException"/>; callers give their interface's answer for a failed lookup.
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// Access rights and information classes passed to the imports below.
    /// </summary>
    internal const uint ProcessQueryLimitedInformation = 0x1000;
    internal const uint TokenQuery = 0x0008;
    internal const int TokenUser = 1;
    internal const int WtsUserName = 5;
    internal const int WtsDomainName = 7;
    internal const int WtsConnectState = 8;

    /// <summary>
    /// Sequential layout mirrors the native WTS session info entries returned by
    /// WTSEnumerateSessions. WinStationName is a pointer to a native string, not a managed one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WtsSessionInfoNative
    {
        public uint SessionId;
        public nint WinStationName;
        public int State;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool ProcessIdToSessionId(uint processId, out uint sessionId);

    /// <summary>
    /// Returns the number of characters written into targetPath, or 0 on failure. maxChars bounds
    /// the write to the array's length.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "QueryDosDeviceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial uint QueryDosDevice(string deviceName, [Out] char[] targetPath, uint maxChars);

    /// <summary>
    /// The name buffers are raw pointers, so a caller can pass 0 with a size of 0 to skip them and
    /// read only the serial number and flags.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetVolumeInformation(
        string rootPathName, nint volumeNameBuffer, uint volumeNameSize, out uint volumeSerialNumber,
        out uint maximumComponentLength, out uint fileSystemFlags, nint fileSystemNameBuffer, uint fileSystemNameSize);

    /// <summary>
    /// Returns an invalid handle on failure rather than throwing, so callers must check IsInvalid.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial SafeProcessHandle OpenProcess(
        uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    /// <summary>
    /// size goes in as the buffer's capacity in characters and comes back as the length written.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, [Out] char[] exeName, ref uint size);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool OpenProcessToken(SafeProcessHandle process, uint desiredAccess, out SafeAccessTokenHandle token);

    /// <summary>
    /// Called once with a zero buffer to learn the needed length, then again with a buffer of that
    /// size.
    /// </summary>
    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetTokenInformation(SafeAccessTokenHandle token, int infoClass, nint info, uint length, out uint returnLength);

    /// <summary>
    /// sessionInfo points to count WtsSessionInfoNative entries, freed with WTSFreeMemory.
    /// </summary>
    [LibraryImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool WTSEnumerateSessions(nint server, uint reserved, uint version, out nint sessionInfo, out uint count);

    [LibraryImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool WTSQuerySessionInformation(nint server, uint sessionId, int infoClass, out nint buffer, out uint bytesReturned);

    [LibraryImport("wtsapi32.dll")]
    internal static partial void WTSFreeMemory(nint memory);
}
