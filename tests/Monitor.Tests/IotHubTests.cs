/*
 * Exercises the IoT Hub telemetry path against in-memory fakes for the device client, the
 * credential store, the provisioning key and the pseudonym. The drain tests push detections
 * through a real ingest buffer and an encrypted persistent queue kept in a temp directory, then
 * check what reached FakeDeviceClient and what stayed queued. The twin tests drive
 * DeviceTwinConfigurationProvider against a cache file and count twin reads and calls to its exit
 * callback. The worker test runs TelemetryWorker with scripted fakes and checks the order and
 * number of provisioning, twin, drain, support-loop and bloom-report calls across one reconnect.
 */
using System.Diagnostics.Metrics;
using System.Text;
using System.Text.Json;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Monitor.Abstraction;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Providers;
using Monitor.Abstraction.Queue;
using Monitor.Configuration;
using Monitor.Queue;
using Monitor.Services;
using Monitor.Telemetry;
using Monitor.Telemetry.D2C;
using Monitor.Windows.Credentials;
using Monitor.Workers;

namespace Monitor.Tests;

/// <summary>
/// xUnit builds a new instance per test, so each test gets a fresh temp directory, queue and drain
/// session; Dispose deletes the directory along with everything the queue wrote into it.
/// </summary>
public sealed class IotHubDrainTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("iothub-drain-").FullName;
    private readonly PersistentQueueIngestBuffer _ingest = new();
    private readonly PersistentAlertQueue _queue;
    private readonly FakeCredentialStore _credentials = new();
    /// <summary>
    /// Metrics come from a real DI meter factory and are shared by the queue and every drain
    /// session built here.
    /// </summary>
    private readonly ScannerMetrics _metrics = new(new ServiceCollection().AddMetrics().BuildServiceProvider().GetRequiredService<IMeterFactory>());
    private readonly DetectionDrainSession _drain;

    public IotHubDrainTests()
    {
        // Built in the constructor because a field initializer cannot read the instance fields
        // _dir and _metrics.
        _queue = new PersistentAlertQueue(_dir, new DpapiAlertQueueEncryption(entropyOverride: new byte[32]), _metrics);
        _drain = CreateDrain(_queue);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task DetectionsReachTheClientAsOneEnvelopePerSha1AndLeaveTheQueue()
    {
        // AA11 and aa11 differ only in case, so they end up in one envelope keyed by the
        // lower-cased hash, while BB22 gets its own envelope: two sends in all.
        _ingest.TryEnqueue(Detection("AA11", "/home/a.jpg"));
        _ingest.TryEnqueue(Detection("aa11", "/media/usb/copy.jpg"));
        _ingest.TryEnqueue(Detection("BB22", "/home/b.png"));
        using var cts = new CancellationTokenSource();
        // Cancelling after the second send stops the session once both envelopes are out, so the
        // drain call returns.
        var client = new FakeDeviceClient { AfterSend = count => { if (count == 2) cts.Cancel(); } };

        // A false result goes with a session that stopped on cancellation; the failed-send test
        // and the worker test pair true with a reconnect.
        Assert.False(await _drain.DrainAsync(client, cts.Token));

        // An empty queue shows that every sent envelope was acknowledged and removed.
        Assert.Equal(0, _queue.Count);
        var (properties, body) = client.Sent[0];
        Assert.Equal("detection", properties["type"]);
        Assert.Equal("aa11", properties["sha1"]);
        Assert.Equal("pseudonym", properties["pseudonymId"]);
        Assert.Equal("1", properties["schemaVersion"]);
        var envelope = JsonSerializer.Deserialize(body, TelemetryJsonContext.Default.D2cEnvelope)!;
        Assert.Equal("WS-1", envelope.Device.MachineName);
        // Events inside one envelope keep the order in which they were enqueued.
        Assert.Equal(["/home/a.jpg", "/media/usb/copy.jpg"], envelope.Events.Select(e => e.File.Path));
        Assert.Equal("alice", envelope.Events[0].Session.Users[0].Username);
        Assert.Equal("explorer", envelope.Events[0].Process.Name);
        Assert.Equal("bb22", client.Sent[1].Properties["sha1"]);
    }

    /// <summary>
    /// Both a transient and a non-transient hub error must leave the detections queued; only the
    /// credential invalidation differs.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task FailedSendKeepsDetectionsForReplayAndANonTransientOneInvalidatesTheCredentials(bool transient)
    {
        _ingest.TryEnqueue(Detection("AA11", "/home/a.jpg"));
        _ingest.TryEnqueue(Detection("BB22", "/home/b.png"));

        // The failing send yields true and nothing is acknowledged, so both entries stay; the real
        // DeviceProvisioner passes only the non-transient error on to the shared credential store.
        Assert.True(await _drain.DrainAsync(new FakeDeviceClient { SendFailure = new IotHubException("refused", transient) }, CancellationToken.None));
        Assert.Equal(2, _queue.Count);
        Assert.Equal(!transient, _credentials.Invalidated);

        // A second session on a healthy client replays both stored entries; Order() is used
        // because the test does not fix the replay order.
        using var cts = new CancellationTokenSource();
        var client = new FakeDeviceClient { AfterSend = count => { if (count == 2) cts.Cancel(); } };
        Assert.False(await _drain.DrainAsync(client, cts.Token));
        Assert.Equal(["aa11", "bb22"], client.Sent.Select(m => m.Properties["sha1"]).Order());
        Assert.Equal(0, _queue.Count);
    }

    /// <summary>
    /// Both malformed JSON and a well-formed envelope with no events count as unreadable.
    /// </summary>
    [Theory]
    [InlineData("{not json")]
    [InlineData("""{"device":{"machineName":"WS-1"},"events":[]}""")]
    public async Task UnreadableQueueEntryIsDiscardedUnsent(string payloadJson)
    {
        _queue.Enqueue(new QueuedAlert { Id = Guid.NewGuid(), PayloadJson = payloadJson, EnqueuedAt = DateTimeOffset.UtcNow });
        var client = new FakeDeviceClient();

        // The token is already cancelled, yet within this one call the stored entry is still read
        // and dropped without any send.
        Assert.False(await _drain.DrainAsync(client, new CancellationToken(canceled: true)));

        Assert.Empty(client.Sent);
        Assert.Equal(0, _queue.Count);
    }

    [Fact]
    public async Task AReplayedEntryWhoseAcknowledgeFailsIsNotResentInTheSameSession()
    {
        // The envelope is written straight into the queue, so it is already stored when the
        // session starts.
        var envelope = new[] { Detection("AA11", "/home/a.jpg") }.ToD2cEnvelope();
        _queue.Enqueue(new QueuedAlert { Id = Guid.NewGuid(), PayloadJson = JsonSerializer.Serialize(envelope, TelemetryJsonContext.Default.D2cEnvelope), EnqueuedAt = DateTimeOffset.UtcNow });
        // AfterSend throws on any second send, so a resend of the same entry would surface as an
        // IOException.
        var client = new FakeDeviceClient { AfterSend = count => { if (count > 1) throw new IOException("resent"); } };

        // With every Acknowledge failing, the session must still return false, send once and leave
        // the entry in the underlying queue.
        Assert.False(await CreateDrain(new UndeletableQueue(_queue)).DrainAsync(client, new CancellationToken(canceled: true)));

        Assert.Single(client.Sent);
        Assert.Equal(1, _queue.Count);
    }

    /// <summary>
    /// Wires a real DeviceProvisioner to the shared _credentials so invalidation is observable; the
    /// key provider returns nulls and the options are defaults.
    /// </summary>
    private DetectionDrainSession CreateDrain(IAlertQueue queue)
    {
        var provisioner = new DeviceProvisioner(
            new FakeProvisioningKeyProvider(), _credentials, Options.Create(new IoTHubOptions()), NullLogger<DeviceProvisioner>.Instance);
        return new DetectionDrainSession(_ingest, queue, provisioner, new FakePseudonymIdProvider(), _metrics, NullLogger<DetectionDrainSession>.Instance);
    }

    /// <summary>
    /// Wraps a queue so enqueue and peek pass through but every Acknowledge throws.
    /// </summary>
    private sealed class UndeletableQueue(IAlertQueue inner) : IAlertQueue
    {
        public string Enqueue(QueuedAlert alert) => inner.Enqueue(alert);
        public IReadOnlyList<(QueuedAlert alert, string queueKey)> PeekBatch(int count) => inner.PeekBatch(count);
        public void Acknowledge(string queueKey) => throw new IOException("locked");
    }

    /// <summary>
    /// Builds a detection whose file name is derived from the given path; every other field is
    /// fixed so envelopes can be compared.
    /// </summary>
    private static DetectionPayload Detection(string sha1, string path)
    {
        var user = new UserPayload { Username = "alice", Domain = "CORP", Id = "S-1-5-21-1001" };
        return new DetectionPayload
        {
            Process = new ProcessEventPayload { Name = "explorer", Path = "/usr/bin/explorer", User = user },
            File = new FilePayload { Sha1 = sha1, Filename = Path.GetFileName(path), Path = path, Size = 2048 },
            EventType = FileEventType.Create,
            Device = new DevicePayload { MachineName = "WS-1" },
            Timestamp = DateTime.UtcNow,
            ActiveUsers = [user],
            Detection = new DetectionContext { Type = "OnAccess" },
        };
    }
}

/// <summary>
/// Each test gets its own cache directory; _exits counts calls to the exit callback that the
/// provider runs when applied settings change.
/// </summary>
public sealed class IotHubTwinTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("iothub-twin-").FullName;
    private int _exits;

    private string CachePath => Path.Join(_dir, "twin-config.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(null)]
    [InlineData("{not json")]
    public async Task WithoutAUsableCacheTheTwinIsFetchedOnceAndItsSettingsApplied(string? cache)
    {
        // A null theory case means no cache file at all, and the second case writes a corrupt one.
        if (cache is not null)
            File.WriteAllText(CachePath, cache);
        var provider = CreateProvider();
        var client = new FakeDeviceClient { Desired = new TwinCollection("""{"BloomFilterUrl":"http://127.0.0.1/f.bloom","$version":3}""") };

        await provider.SyncIfNeededAsync(client, CancellationToken.None);
        // The second sync must not read the twin again, because the first one already stored it.
        await provider.SyncIfNeededAsync(client, CancellationToken.None);

        Assert.Equal(1, client.TwinReads);
        // Applying settings fetched without a usable cache triggers exactly one exit.
        Assert.Equal(1, _exits);
        Assert.True(provider.TryGet("DeviceTwin:BloomFilterUrl", out var url));
        Assert.Equal("http://127.0.0.1/f.bloom", url);
        // The desired twin's $version is stored in the cache as $reportedVersion: version 3 here.
        Assert.Equal(3, ReadCache().GetProperty("$reportedVersion").GetInt64());
    }

    [Fact]
    public async Task DesiredUpdateRestartsOnlyWhenANewerVersionChangesAValue()
    {
        // The cache starts at version 4 with Seed 1.
        File.WriteAllText(CachePath, """{"Seed":"1","$reportedVersion":4}""");
        var provider = CreateProvider();
        var client = new FakeDeviceClient();
        await provider.SyncIfNeededAsync(client, CancellationToken.None);
        await provider.AttachAsync(client, CancellationToken.None);

        // Version 4 is not newer than the cached 4, so the differing Seed is ignored and the
        // cached version stays.
        await client.DesiredCallback!(new TwinCollection("""{"Seed":"2","$version":4}"""), null);
        Assert.Equal(4, ReadCache().GetProperty("$reportedVersion").GetInt64());
        // Version 5 is newer but Seed is unchanged, so the version is recorded without an exit.
        await client.DesiredCallback!(new TwinCollection("""{"Seed":"1","$version":5}"""), null);
        Assert.Equal(5, ReadCache().GetProperty("$reportedVersion").GetInt64());
        Assert.Equal(0, _exits);

        // Version 6 both is newer and changes Seed, so the provider exits once and caches the new
        // value.
        await client.DesiredCallback!(new TwinCollection("""{"Seed":"2","$version":6}"""), null);
        Assert.Equal(1, _exits);
        Assert.Equal("2", ReadCache().GetProperty("Seed").GetString());
    }

    [Fact]
    public async Task AColdStartSyncThatCouldNotSaveTheTwinIsRetriedOnTheNextConnect()
    {
        Directory.CreateDirectory(CachePath + ".tmp"); // the cache can't be written
        var provider = CreateProvider();
        var client = new FakeDeviceClient { Desired = new TwinCollection("""{"Seed":"1","$version":2}""") };

        await provider.SyncIfNeededAsync(client, CancellationToken.None);
        // Reporting identity between the two syncs must not clear the still-pending sync.
        await provider.ReportIdentityAsync(client, CancellationToken.None);
        Directory.Delete(CachePath + ".tmp");
        // With the blocking directory gone, the next sync reads the twin again because the first
        // save failed.
        await provider.SyncIfNeededAsync(client, CancellationToken.None);

        Assert.Equal(2, client.TwinReads);
        Assert.Equal(2, ReadCache().GetProperty("$reportedVersion").GetInt64());
    }

    [Fact]
    public async Task IdentityIsReportedOnce()
    {
        var provider = CreateProvider();
        var client = new FakeDeviceClient();
        await provider.SyncIfNeededAsync(client, CancellationToken.None);

        // Two report calls must produce a single reported patch carrying machine name, agent
        // version, OS and OS version.
        await provider.ReportIdentityAsync(client, CancellationToken.None);
        await provider.ReportIdentityAsync(client, CancellationToken.None);

        using var reported = JsonDocument.Parse(Assert.Single(client.Reported));
        Assert.Equal(AgentIdentity.MachineName, reported.RootElement.GetProperty("machineName").GetString());
        Assert.Equal(AgentIdentity.Version, reported.RootElement.GetProperty("agentVersion").GetString());
        Assert.True(reported.RootElement.TryGetProperty("os", out _) && reported.RootElement.TryGetProperty("osVersion", out _));
    }

    private DeviceTwinConfigurationProvider CreateProvider()
    {
        // The "DeviceTwin" prefix is why settings read back as DeviceTwin:BloomFilterUrl; Load
        // reads the cache before the provider is used.
        var provider = new DeviceTwinConfigurationProvider(CachePath, "DeviceTwin", NullLogger.Instance, () => _exits++);
        provider.Load();
        return provider;
    }

    /// <summary>
    /// Parses the cache file anew on each call, so it always reflects the latest save.
    /// </summary>
    private JsonElement ReadCache() => JsonDocument.Parse(File.ReadAllText(CachePath)).RootElement;
}

public sealed class IotHubWorkerTests
{
    [Fact]
    public async Task WorkerReprovisionsAfterAnAuthFailureAndReconnectsWhenTheDrainAsks()
    {
        // One non-transient failure on the first connect, then real clients.
        var provisioner = new FakeProvisioner(new IotHubException("unauthorised", isTransient: false));
        var twin = new FakeTwinProvider();
        var holder = new DeviceClientHolder();
        var drain = new FakeDrainSession();
        var support = new FakeSupportSession();
        var bloom = new FakeBloomFilterReporter();
        var worker = new TelemetryWorker(provisioner, twin, holder, drain, support, bloom, NullLogger<TelemetryWorker>.Instance);

        await worker.StartAsync(CancellationToken.None);
        // Waits, for at most 30 seconds, until the second drain session has started and is
        // blocking.
        await drain.SecondSession.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await worker.StopAsync(CancellationToken.None);

        // Three connects: the failed one, the first client and the reconnect after the first drain
        // returned true.
        Assert.Equal(3, provisioner.Connects);
        Assert.Equal(1, provisioner.Invalidations);
        Assert.Same(provisioner.LastClient, holder.Current);
        // Each successful connection runs sync, attach and report in that order.
        Assert.Equal(["sync", "attach", "report", "sync", "attach", "report"], twin.Calls);
        Assert.Equal(2, bloom.Reports);
        // Two support loops per connection, each ended by cancellation, give four.
        Assert.Equal(4, support.LoopsEnded);
        // Stopping through cancellation must leave ExecuteTask completed without a fault.
        Assert.True(worker.ExecuteTask!.IsCompletedSuccessfully);
    }

    /// <summary>
    /// Throws the scripted failures in order, one per connect, then returns a new adapter each time
    /// and keeps the last one for comparison.
    /// </summary>
    private sealed class FakeProvisioner(params Exception[] failures) : IDeviceProvisioner
    {
        private readonly Queue<Exception> _failures = new(failures);

        public int Connects { get; private set; }
        public int Invalidations { get; private set; }
        public DeviceClientAdapter? LastClient { get; private set; }

        public Task<DeviceClientAdapter> ConnectWithRetryAsync(CancellationToken cancellationToken)
        {
            Connects++;
            if (_failures.TryDequeue(out var failure))
                throw failure;
            // Fixed hub, device and key values; the adapter is only compared by reference.
            LastClient = new DeviceClientAdapter(DeviceClient.Create("hub", new DeviceAuthenticationWithRegistrySymmetricKey("device", "key")));
            return Task.FromResult(LastClient);
        }

        public void Invalidate() => Invalidations++;
    }

    private sealed class FakeTwinProvider : IDeviceTwinConfigurationProvider
    {
        public List<string> Calls { get; } = [];

        public Task SyncIfNeededAsync(IDeviceClient deviceClient, CancellationToken cancellationToken) => Record("sync");
        public Task AttachAsync(IDeviceClient deviceClient, CancellationToken cancellationToken) => Record("attach");
        public Task ReportIdentityAsync(IDeviceClient deviceClient, CancellationToken cancellationToken) => Record("report");

        private Task Record(string call)
        {
            Calls.Add(call);
            return Task.CompletedTask;
        }
    }

    private sealed class FakeDrainSession : IDetectionDrainSession
    {
        private int _sessions;

        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's await from resuming inline inside the
        /// worker's drain call.
        /// </summary>
        public TaskCompletionSource SecondSession { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task<bool> DrainAsync(IDeviceClient deviceClient, CancellationToken cancellationToken)
        {
            // The first session returns true at once to ask for a reconnect.
            if (++_sessions == 1)
                return true;
            SecondSession.TrySetResult();
            // ContinueWith swallows the cancellation, so the drain returns false instead of
            // throwing.
            await Task.Delay(Timeout.Infinite, cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default);
            return false;
        }
    }

    private sealed class FakeSupportSession : ISupportTelemetrySession
    {
        private int _loopsEnded;

        public int LoopsEnded => _loopsEnded;

        public Task RunLogBatchLoopAsync(IDeviceClient deviceClient, CancellationToken cancellationToken) => RunUntilCancelled(cancellationToken);
        public Task RunMetricsLoopAsync(IDeviceClient deviceClient, CancellationToken cancellationToken) => RunUntilCancelled(cancellationToken);

        private async Task RunUntilCancelled(CancellationToken cancellationToken)
        {
            await Task.Delay(Timeout.Infinite, cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default);
            // Interlocked because the log and metrics loops can end at the same time on different
            // threads.
            Interlocked.Increment(ref _loopsEnded);
        }
    }

    private sealed class FakeBloomFilterReporter : IBloomFilterReporter
    {
        public int Reports { get; private set; }

        public Task TryReportPendingAsync(CancellationToken cancellationToken)
        {
            Reports++;
            return Task.CompletedTask;
        }
    }
}

internal sealed class FakeDeviceClient : IDeviceClient
{
    /// <summary>
    /// Each entry holds a copy of the message properties and the UTF-8 decoded body.
    /// </summary>
    public List<(IDictionary<string, string> Properties, string Body)> Sent { get; } = [];
    public List<string> Reported { get; } = [];
    public Exception? SendFailure { get; init; }
    public Action<int>? AfterSend { get; init; }
    public TwinCollection Desired { get; init; } = new();
    public int TwinReads { get; private set; }
    public DesiredPropertyUpdateCallback? DesiredCallback { get; private set; }

    public Task SendEventAsync(Message message, CancellationToken cancellationToken)
    {
        // The failure is thrown before recording, so failed sends never appear in Sent.
        if (SendFailure is not null)
            throw SendFailure;
        Sent.Add((new Dictionary<string, string>(message.Properties), Encoding.UTF8.GetString(message.GetBytes())));
        // Receives the total count including this send, so a callback checking for 2 fires on the
        // second message.
        AfterSend?.Invoke(Sent.Count);
        return Task.CompletedTask;
    }

    public Task<Twin> GetTwinAsync(CancellationToken cancellationToken)
    {
        TwinReads++;
        // Every read counts and returns whatever Desired was initialised with, empty by default.
        return Task.FromResult(new Twin(new TwinProperties { Desired = Desired }));
    }

    public Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties, CancellationToken cancellationToken)
    {
        Reported.Add(reportedProperties.ToJson());
        return Task.CompletedTask;
    }

    public Task SetDesiredPropertyUpdateCallbackAsync(DesiredPropertyUpdateCallback callback, object? userContext, CancellationToken cancellationToken)
    {
        // Captured so tests can invoke desired-property updates directly.
        DesiredCallback = callback;
        return Task.CompletedTask;
    }
}

internal sealed class FakeCredentialStore : IDeviceCredentialStoreProvider
{
    public bool Invalidated { get; private set; }

    /// <summary>
    /// Returning null means the provisioner finds no stored credentials; Invalidated records
    /// whether invalidation was requested.
    /// </summary>
    public DeviceCredentials? Load() => null;
    public void Save(DeviceCredentials credentials) { }
    public void Invalidate() => Invalidated = true;
}

internal sealed class FakeProvisioningKeyProvider : IProvisioningKeyProvider
{
    public string? GetProvisioningKey() => null;
    public string? GetRegistrationId() => null;
}

internal sealed class FakePseudonymIdProvider : IPseudonymIdProvider
{
    /// <summary>
    /// This fixed value is what the drain test expects in the pseudonymId message property.
    /// </summary>
    public string? PseudonymId => "pseudonym";
}
