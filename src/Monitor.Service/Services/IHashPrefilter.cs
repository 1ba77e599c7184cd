/*
 * Contract for a named prefilter that loads from a stream and checks SHA-1 hash bytes.
 */
namespace Monitor.Services;

internal interface IHashPrefilter
{
    Task WaitUntilReadyAsync(CancellationToken cancellationToken);
    Task LoadAsync(Stream source, CancellationToken cancellationToken);
    bool IsLikelyMatch(ReadOnlySpan<byte> sha1Hash);
    string FilterName { get; }
}
