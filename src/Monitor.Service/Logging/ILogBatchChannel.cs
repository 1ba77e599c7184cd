namespace Monitor.Logging;

/// <summary>
/// Non-blocking queue that hands pending log-entry batches from the producer to the
/// upload reader. <see cref="TryWrite"/> returns false when the batch was not accepted.
/// </summary>
internal interface ILogBatchChannel
{
    bool TryWrite(string batch);
    /// <summary>
    /// Consumer side, reading the batch strings passed to TryWrite.
    /// </summary>
    IAsyncEnumerable<string> ReadAllAsync(CancellationToken cancellationToken);
}
