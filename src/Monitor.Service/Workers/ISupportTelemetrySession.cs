using Monitor.Abstraction.Providers;

namespace Monitor.Workers;

/// <summary>
/// Owns the telemetry loops (log-batch pump and health metrics) for one device client.
/// </summary>
internal interface ISupportTelemetrySession
{
    /// <summary>
    /// Two separate tasks, so both loops can run concurrently on one client.
    /// </summary>
    Task RunLogBatchLoopAsync(IDeviceClient deviceClient, CancellationToken cancellationToken);
    Task RunMetricsLoopAsync(IDeviceClient deviceClient, CancellationToken cancellationToken);
}
