/*
 * Exposes a read-only pseudonym id, which may be null when none is available.
 */
namespace Monitor.Abstraction.Providers;

public interface IPseudonymIdProvider
{
    string? PseudonymId { get; }
}
