// Stand-in for the IoT Hub device SDK's DeviceClient: talks to the hub folder of IotHubStandIn.
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Client;

public delegate Task DesiredPropertyUpdateCallback(TwinCollection desiredProperties, object? userContext);

public sealed class DeviceAuthenticationWithRegistrySymmetricKey(string deviceId, string key)
{
    internal string DeviceId { get; } = deviceId;

    internal string Key { get; } = key;
}

public sealed class DeviceClient : IDisposable
{
    private static readonly TimeSpan DesiredPollInterval = TimeSpan.FromSeconds(1);
    private static long s_messageSequence;

    private readonly string _hub;
    private readonly DeviceAuthenticationWithRegistrySymmetricKey _authentication;
    private CancellationTokenSource? _desiredWatch;

    private DeviceClient(string hub, DeviceAuthenticationWithRegistrySymmetricKey authentication)
    {
        _hub = hub;
        _authentication = authentication;
    }

    public static DeviceClient Create(string hostname, DeviceAuthenticationWithRegistrySymmetricKey authenticationMethod)
        => new(hostname, authenticationMethod);

    /// <summary>
    /// Unlike the SDK, which opens a connection to the hub, this opens nothing and only resolves
    /// the device folder, so that lookup's exception is its only failure.
    /// </summary>
    public Task OpenAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _ = DeviceFolder();
        return Task.CompletedTask;
    }

    public Task SendEventAsync(Message message, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var folder = Path.Join(DeviceFolder(), "messages");
        Directory.CreateDirectory(folder);

        var json = new JObject
        {
            ["properties"] = JObject.FromObject(message.Properties),
            ["contentType"] = message.ContentType,
            ["contentEncoding"] = message.ContentEncoding,
            ["body"] = System.Text.Encoding.UTF8.GetString(message.GetBytes()),
        };
        var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Interlocked.Increment(ref s_messageSequence):D8}.json";
        IotHubStandIn.WriteFile(Path.Join(folder, name), json.ToString());
        return Task.CompletedTask;
    }

    public Task<Twin> GetTwinAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The twin returned here carries only desired properties, while the SDK's twin carries
        // reported properties as well.
        return Task.FromResult(new Twin(new TwinProperties { Desired = ReadDesired() }));
    }

    public Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (IotHubStandIn.TwinLock)
        {
            var folder = DeviceFolder();
            var twin = IotHubStandIn.ReadTwin(folder);
            var reported = twin["reported"] as JObject ?? new JObject();
            reported.Merge(JObject.Parse(reportedProperties.ToJson()));
            twin["reported"] = reported;
            IotHubStandIn.WriteFile(Path.Join(folder, "twin.json"), twin.ToString());
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Calls <paramref name="callback"/> whenever the desired properties get a higher <c>$version</c>
    /// than they had when it was set; watches twin.json while a callback is set.
    /// </summary>
    public Task SetDesiredPropertyUpdateCallbackAsync(DesiredPropertyUpdateCallback? callback, object? userContext, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _desiredWatch?.Cancel();
        _desiredWatch = null;
        if (callback is null)
            return Task.CompletedTask;

        var version = ReadDesired().Version;
        var watch = _desiredWatch = new CancellationTokenSource();
        var token = watch.Token;
        // The SDK has the hub push desired-property changes; this stub instead polls twin.json
        // once a second and calls back only when $version rises above the last one seen.
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(DesiredPollInterval);
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                TwinCollection desired;
                try
                {
                    desired = ReadDesired();
                }
                catch (Exception ex) when (ex is IOException or Newtonsoft.Json.JsonException or Exceptions.IotHubException)
                {
                    continue; // hub away or twin.json half written: look again on the next tick
                }

                if (desired.Version > version)
                {
                    version = desired.Version;
                    await callback(desired, userContext).ConfigureAwait(false);
                }
            }
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    public void Dispose() => _desiredWatch?.Cancel();

    private string DeviceFolder() => IotHubStandIn.DeviceFolder(_hub, _authentication.DeviceId, _authentication.Key);

    private TwinCollection ReadDesired()
        => new(IotHubStandIn.ReadTwin(DeviceFolder())["desired"]?.ToString() ?? "{}");
}
