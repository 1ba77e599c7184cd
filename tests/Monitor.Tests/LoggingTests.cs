/*
 * Checks three logging pieces: age-based cleanup of log files, the forwarder that turns log calls
 * into JSON batches for IoT Hub, and a configuration source that overlays DeviceTwin:Logging
 * settings onto Logging. The retention test works on files in a temp directory that Dispose
 * removes. The forwarder test passes entries through a bounded channel to LogBatchAssemblerWorker
 * and reads the first batch it writes.
 */
using System.Text.Json;
using System.Threading.Channels;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

using Monitor.Configuration;
using Monitor.Logging;

namespace Monitor.Tests;

public sealed class LoggingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("monitor-logging-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void RetentionDeletesOnlyMonitorLogFilesOlderThanRetentionDays()
    {
        // Eight days old against a seven-day retention is expired and six days is not; only the
        // monitor-*.log name must be deleted, while other prefixes and extensions survive.
        DateTime old = DateTime.UtcNow.AddDays(-8);
        string oldLog = Touch("monitor-20240101.log", old);
        string recentLog = Touch("monitor-20240103.log", DateTime.UtcNow.AddDays(-6));
        string otherLog = Touch("other-20240101.log", old);
        string otherText = Touch("monitor-20240101.txt", old);

        using ServiceProvider services = new ServiceCollection()
            .Configure<LogRetentionOptions>(o => { o.LogDirectory = _dir; o.RetentionDays = 7; })
            .BuildServiceProvider();
        new LogRetentionService(
            services.GetRequiredService<IOptionsMonitor<LogRetentionOptions>>(),
            NullLogger<LogRetentionService>.Instance).RunCleanup();

        Assert.False(File.Exists(oldLog));
        Assert.All([recentLog, otherLog, otherText], path => Assert.True(File.Exists(path), path));
    }

    [Theory]
    [InlineData(null, new[] { "Warning", "Error" })]
    [InlineData("Error", new[] { "Error" })]
    public async Task ForwardedEntriesAtOrAboveLevelReachLogBatchChannelAsJson(string? minimumLevel, string[] expectedLevels)
    {
        // With no setting the default minimum passes Warning and Error; setting Error drops
        // Warning, and Information is below both.
        var settings = new Dictionary<string, string?>();
        if (minimumLevel is not null)
        {
            settings["DeviceTwin:Logging:IotHub:MinimumLevel"] = minimumLevel;
        }

        IConfiguration config = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection().AddSingleton(config);
        services.AddOptions<IotHubLogForwarderOptions>().BindConfiguration("DeviceTwin:Logging:IotHub");
        using ServiceProvider provider = services.BuildServiceProvider();

        var entries = Channel.CreateBounded<IotHubLogEntry>(10);
        var batches = new InMemoryLogBatchChannel();
        using var forwarder = new IotHubLogForwarderProvider(
            entries, provider.GetRequiredService<IOptionsMonitor<IotHubLogForwarderOptions>>());
        ILogger logger = forwarder.CreateLogger("Monitor.Sample");
        logger.LogInformation("Started {Name}", "x");
        logger.LogWarning("Disk at {Percent}%", 90);
        logger.LogError("Upload failed {Code}", 7);

        // The worker reads forwarded entries and writes them as JSON batches into the in-memory
        // batch channel.
        using var worker = new LogBatchAssemblerWorker(entries, batches);
        await worker.StartAsync(CancellationToken.None);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The ten-second token bounds the wait for the first batch, so a stalled worker fails the
        // test instead of hanging.
        await using IAsyncEnumerator<string> reader = batches.ReadAllAsync(timeout.Token).GetAsyncEnumerator();
        Assert.True(await reader.MoveNextAsync());
        await worker.StopAsync(CancellationToken.None);

        JsonElement[] batch = [.. JsonDocument.Parse(reader.Current).RootElement.EnumerateArray()];
        Assert.Equal(expectedLevels, batch.Select(e => e.GetProperty("lvl").GetString()));
        Assert.All(batch, e => Assert.Equal("Monitor.Sample", e.GetProperty("cat").GetString()));
        Assert.All(batch, e => Assert.True(e.GetProperty("ts").TryGetDateTimeOffset(out _)));
        // msg holds the rendered text with template arguments filled in, not the raw template.
        Assert.Equal("Upload failed 7", batch[^1].GetProperty("msg").GetString());
    }

    [Fact]
    public void TwinLoggingOverrideMapsDeviceTwinLoggingOntoLogging()
    {
        IConfiguration config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Logging:LogLevel:Default"] = "Information",
                ["Logging:LogLevel:Microsoft"] = "Warning",
                ["DeviceTwin:Logging:LogLevel:Default"] = "Debug",
                ["DeviceTwin:Logging:LogLevel:Monitor"] = "Trace",
            })
            .Add(new TwinLoggingOverrideConfigurationSource())
            .Build();

        // Default and Monitor come from the twin overrides, while Microsoft keeps its base value
        // because the twin sets none.
        Assert.Equal(
            new Dictionary<string, string?> { ["Default"] = "Debug", ["Microsoft"] = "Warning", ["Monitor"] = "Trace" },
            config.GetSection("Logging:LogLevel").GetChildren().ToDictionary(s => s.Key, s => s.Value));
        // The override source adds no root section of its own: only DeviceTwin and Logging exist.
        Assert.Equal(["DeviceTwin", "Logging"], config.GetChildren().Select(s => s.Key));
    }

    /// <summary>
    /// Creates a one-line file and backdates its last-write time so retention sees the wanted age.
    /// </summary>
    private string Touch(string name, DateTime lastWriteUtc)
    {
        string path = Path.Join(_dir, name);
        File.WriteAllText(path, "line");
        File.SetLastWriteTimeUtc(path, lastWriteUtc);
        return path;
    }
}
