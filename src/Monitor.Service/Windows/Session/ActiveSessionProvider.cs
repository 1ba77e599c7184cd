using System.Security.Principal;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;

namespace Monitor.Windows.Session;

/// <summary>
/// The users of the active terminal-services sessions, each as one (Name, Domain, SidString) tuple; a session without
/// a user, or whose account can't be mapped to a SID, is left out.
/// </summary>
internal sealed class ActiveSessionProvider(IWtsNative wts) : IActiveSessionProvider
{
    public IReadOnlyList<ResolvedUser> GetActiveSessions()
    {
        if (!wts.EnumerateSessions(out var sessions))
        {
            // A failed enumeration looks the same as having no sessions.
            return [];
        }

        var users = new List<ResolvedUser>();
        foreach (var session in sessions)
        {
            // Only active sessions count. A failed state query reads as Down and is skipped too.
            if (wts.QueryConnectState(session.SessionId) != WtsConnectState.Active)
            {
                continue;
            }

            var name = wts.QueryUserName(session.SessionId);
            var domain = wts.QueryDomainName(session.SessionId) ?? string.Empty;
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // Only an unmappable account is skipped; any other exception from the translation
            // propagates.
            try
            {
                var sid = (SecurityIdentifier)new NTAccount(domain, name).Translate(typeof(SecurityIdentifier));
                users.Add(new ResolvedUser(name, domain, sid.Value));
            }
            catch (IdentityNotMappedException)
            {
            }
        }

        return users;
    }
}
