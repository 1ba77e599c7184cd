namespace Monitor.Abstraction.Providers;

public interface IPseudonymIdStore
{
    /// <returns>Persisted pseudonym id string, or <see langword="null"/> if none is stored.</returns>
    string? TryLoad();

    /// <returns><see langword="true"/> on success; <see langword="false"/> if the write could not be completed.</returns>
    bool TrySave(string id);
}
