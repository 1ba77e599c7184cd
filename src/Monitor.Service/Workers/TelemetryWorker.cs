/*
 * Declares the hosted background service that owns the IoT Hub telemetry connection, together with
 * its log messages. The drain and support telemetry sessions are held as fields. The provisioner,
 * twin configuration provider, client holder, bloom filter reporter and logger remain reachable
 * through the primary-constructor parameters. The log messages describe its reconnect,
 * re-provisioning and backoff behaviour.
 */
using System.Collections.Concurrent;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Monitor.Configuration;
using Monitor.Services;

namespace Monitor.Workers
{
    // Agent-lifetime owner of the support-telemetry connection.
    internal sealed partial class TelemetryWorker(
        IDeviceProvisioner deviceProvisioner,
        IDeviceTwinConfigurationProvider twinConfigProvider,
        IDeviceClientHolder holder,
        IDetectionDrainSession detectionDrainSession,
        ISupportTelemetrySession supportTelemetrySession,
        IBloomFilterReporter bloomFilterReporter,
        ILogger<TelemetryWorker> logger) : BackgroundService
    {
        private readonly IDetectionDrainSession _detectionDrainSession = detectionDrainSession;
        private readonly ISupportTelemetrySession _supportTelemetrySession = supportTelemetrySession;

        [LoggerMessage(
            EventId = 8,
            Level   = LogLevel.Warning,
            Message = "Telemetry worker: device client unavailable — triggering reconnect.")]
        private static partial void LogDeviceClientUnavailable(ILogger logger);

        [LoggerMessage(
            EventId = 4,
            Level   = LogLevel.Information,
            Message = "Telemetry worker ready — draining detection queue.")]
        private static partial void LogTelemetryWorkerReady(ILogger logger);

        /// <summary>
        /// Receives the failing exception and the backoff before the next connection attempt.
        /// </summary>
        [LoggerMessage(
            EventId = 3,
            Level   = LogLevel.Error,
            Message = "IoT Hub connection failed. Retrying in {Backoff}.")]
        private static partial void LogConnectWithRetryFailed(ILogger logger, Exception ex, TimeSpan backoff);

        /// <summary>
        /// Carries only the failure reason text.
        /// </summary>
        [LoggerMessage(
            EventId = 7,
            Level   = LogLevel.Warning,
            Message = "Device twin attachment failed — reconnecting: {Reason}")]
        private static partial void LogTwinAttachFailed(ILogger logger, string reason);

        /// <summary>
        /// Logs the auth failure reason and the backoff before re-provisioning, with no exception
        /// attached.
        /// </summary>
        [LoggerMessage(
            Level   = LogLevel.Warning,
            Message = "IoT Hub authentication failed, re-provisioning after {Backoff}: {Reason}")]
        private static partial void LogConnectAuthFailed(ILogger logger, string reason, TimeSpan backoff);
    }
}
