using System.Security.Principal;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;

namespace Monitor.Windows.Process;

/// <summary>Account name, domain and SID string of a binary SID; null when the SID can't be read or mapped.</summary>
internal sealed class ProcessUserResolver : IProcessUserResolver
{
    public ResolvedUser? ResolveUser(ReadOnlySpan<byte> sidBytes)
    {
        try
        {
            var sid = new SecurityIdentifier(sidBytes.ToArray(), 0);
            var account = ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
            var slash = account.IndexOf('\\');
            // Split at the first backslash: HOST\alice gives name alice and domain HOST. With no
            // backslash, the whole value is the name and the domain is empty.
            return new ResolvedUser(account[(slash + 1)..], slash > 0 ? account[..slash] : string.Empty, sid.Value);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or IdentityNotMappedException or ArgumentException)
        {
            return null;
        }
    }
}
