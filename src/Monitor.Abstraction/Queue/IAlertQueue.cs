namespace Monitor.Abstraction.Queue;

/// <summary>
/// Durable FIFO queue for <see cref="QueuedAlert"/> entries that could not be delivered.
/// </summary>
public interface IAlertQueue
{
    /// <summary>
    /// Appends <paramref name="alert"/> to the queue.
    /// </summary>
    /// <returns>An opaque key identifying the persisted entry (used by <see cref="Acknowledge"/>).</returns>
    string Enqueue(QueuedAlert alert);

    /// <summary>
    /// Returns up to <paramref name="count"/> entries from the front of the queue as tuples,
    /// pairing each <see cref="QueuedAlert"/> with its storage key.
    /// </summary>
    IReadOnlyList<(QueuedAlert alert, string queueKey)> PeekBatch(int count);

    /// <summary>
    /// Removes the entry identified by <paramref name="queueKey"/> from the queue.
    /// </summary>
    void Acknowledge(string queueKey);
}
