using Monitor.Abstraction.Models;

namespace Monitor.Abstraction.Providers;

/// <summary>
/// Authoritative source of "who is currently logged in" for the
/// monitor stack. The OS implementation is the only thing that
/// reliably knows about RDP, locked workstations, fast-user-switch,
/// and elevated-but-not-interactive tokens — process-list scans
/// can't tell those apart, so every consumer that needs user
/// identity goes through this contract instead.
/// </summary>
public interface IActiveSessionProvider
{
    /// <summary>
    /// Lists every interactive logon session on the host, paired
    /// with its owner's resolved name, NetBIOS domain, and SID.
    /// Returns an empty list when no user is logged in or when
    /// the lookup fails (true SYSTEM session, kernel session id
    /// 0, OS API error).
    ///
    /// <para><b>Contract for callers.</b> The atomic unit of
    /// "current logged-in account information" is the
    /// <c>(Name, Domain, SidString)</c> tuple. Treat each tuple
    /// as one observed identity; do not recombine fields across
    /// tuples, do not interpolate one field from one tuple with
    /// another from a different tuple, do not assume any one
    /// field is meaningful in isolation. The audit, the cache,
    /// and any downstream report all key on the tuple as a
    /// whole — partial use produces nonsense.</para>
    /// </summary>
    IReadOnlyList<ResolvedUser> GetActiveSessions();
}
