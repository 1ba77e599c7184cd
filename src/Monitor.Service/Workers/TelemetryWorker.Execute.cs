/*
 * Runs the worker's connection cycle. It connects through deviceProvisioner and publishes the
 * client to holder. It then syncs and attaches the twin, reports identity and pending Bloom-filter
 * data, and runs the support-telemetry loops until the detection drain returns. A drain result of
 * true goes round to connect again; false ends the worker. One backoff value is shared by connect
 * and attach failures and is reset only once the twin attaches.
 */
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Extensions.Logging;
using Monitor.Services;

namespace Monitor.Workers;

internal sealed partial class TelemetryWorker
{
    /// <summary>
    /// The backoff doubles from 1 s and is capped at 2 minutes: 1, 2, 4, …, 64, then 120 s.
    /// </summary>
    private static readonly TimeSpan InitialBackoff = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Connects (retrying after a growing backoff), brings the twin up to date, then runs the
    /// support-telemetry loops beside the detection drain until the drain asks for a reconnect.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var backoff = InitialBackoff;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                DeviceClientAdapter client;
                try
                {
                    client = await deviceProvisioner.ConnectWithRetryAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (IotHubException ex) when (!ex.IsTransient)
                {
                    // A non-transient hub failure calls Invalidate on the provisioner before
                    // waiting; other connect failures only wait.
                    deviceProvisioner.Invalidate();
                    LogConnectAuthFailed(logger, ex.Message, backoff);
                    backoff = await BackoffAsync(backoff, stoppingToken).ConfigureAwait(false);
                    continue;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LogConnectWithRetryFailed(logger, ex, backoff);
                    backoff = await BackoffAsync(backoff, stoppingToken).ConfigureAwait(false);
                    continue;
                }

                // The client is disposed at the end of every pass, including the continue after a
                // failed attach.
                using (client)
                {
                    holder.SetClient(client);
                    // Unlike AttachAsync, a failure here isn't caught inside the loop.
                    await twinConfigProvider.SyncIfNeededAsync(client, stoppingToken).ConfigureAwait(false);
                    try
                    {
                        await twinConfigProvider.AttachAsync(client, stoppingToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        LogTwinAttachFailed(logger, ex.Message);
                        backoff = await BackoffAsync(backoff, stoppingToken).ConfigureAwait(false);
                        continue;
                    }

                    // Reset only after the twin has attached, so repeated attach failures keep
                    // growing the delay.
                    backoff = InitialBackoff;
                    await twinConfigProvider.ReportIdentityAsync(client, stoppingToken).ConfigureAwait(false);
                    await bloomFilterReporter.TryReportPendingAsync(stoppingToken).ConfigureAwait(false);
                    LogTelemetryWorkerReady(logger);

                    // A linked source lets the two loops be stopped when the drain returns,
                    // without cancelling the whole service.
                    using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    var logBatchLoop = _supportTelemetrySession.RunLogBatchLoopAsync(client, sessionCts.Token);
                    var metricsLoop = _supportTelemetrySession.RunMetricsLoopAsync(client, sessionCts.Token);
                    var reconnect = await _detectionDrainSession.DrainAsync(client, sessionCts.Token).ConfigureAwait(false);
                    // The loops are cancelled and awaited before the using block disposes the
                    // client, so neither loop still holds it once it is disposed.
                    await sessionCts.CancelAsync().ConfigureAwait(false);
                    await Task.WhenAll(logBatchLoop, metricsLoop).ConfigureAwait(false);

                    if (!reconnect)
                    {
                        return;
                    }

                    LogDeviceClientUnavailable(logger);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutting down.
        }
    }

    private static async Task<TimeSpan> BackoffAsync(TimeSpan backoff, CancellationToken cancellationToken)
    {
        await Task.Delay(backoff, cancellationToken).ConfigureAwait(false);
        // Example: a 64 s backoff doubles to 128, which is not below 120, so 120 is returned.
        // Cancellation during the delay throws and ends ExecuteAsync through its outer handler.
        return backoff * 2 < MaxBackoff ? backoff * 2 : MaxBackoff;
    }
}
