using Monitor.Abstraction.Models;

namespace Monitor.Abstraction.Services;

/// <summary>
/// Runs a long-running trace, calling <paramref name="onEvent"/>
/// for each <see cref="TraceFileEvent"/> until cancellation.
/// </summary>
public interface ITraceRunner
{
    Task RunAsync(Action<TraceFileEvent> onEvent, CancellationToken cancellationToken);
}
