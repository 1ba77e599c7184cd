/*
 * Wraps Windows Terminal Services session calls: it enumerates sessions and queries a session's
 * user name, domain and connection state.
 */
namespace Monitor.Windows.Session;

internal interface IWtsNative
{
    bool EnumerateSessions(out WtsSessionInfo[] sessions);
    string? QueryUserName(uint sessionId);
    string? QueryDomainName(uint sessionId);
    WtsConnectState QueryConnectState(uint sessionId);
}

internal enum WtsConnectState
{
    Active,
    Connected,
    ConnectQuery,
    Shadow,
    Disconnected,
    Idle,
    Listen,
    Reset,
    Down,
    Init
}
