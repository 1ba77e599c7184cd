/*
 * Resolves a user from SID bytes; ResolveUserByUid returns default(ResolvedUser) unless an
 * implementation overrides it.
 */
using Monitor.Abstraction.Models;

namespace Monitor.Abstraction.Providers;

public interface IProcessUserResolver
{
    ResolvedUser ResolveUser(ReadOnlySpan<byte> sidBytes);
    ResolvedUser ResolveUserByUid(uint uid) => default;
}
