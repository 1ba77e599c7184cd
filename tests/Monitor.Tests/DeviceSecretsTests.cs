/*
 * Tests the device credential store, the encrypted alert queue, the provisioning key provider and
 * the pseudonym id. The registry key and encrypted files they use all live in temp folders. A
 * module initializer sets WINDOWS_STANDIN_DIR once for the whole process. Registry.LocalMachine
 * then resolves under a fresh folder, and InstallerWrites edits that folder's JSON file for the
 * service key directly. Each test gets its own data folder, and it makes new store or queue
 * instances to act as a service restart.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Monitor.Abstraction;
using Monitor.Abstraction.Models;
using Monitor.Abstraction.Queue;
using Monitor.Queue;
using Monitor.Services;
using Monitor.Windows.Credentials;

namespace Monitor.Tests;

/// <summary>Points the registry and DPAPI stand-ins at one fresh folder for the whole test process.</summary>
internal static class WindowsStandInFolder
{
    /// <summary>
    /// A new GUID in the name gives each test process a folder of its own.
    /// </summary>
    internal static readonly string Path = System.IO.Path.Join(System.IO.Path.GetTempPath(), "monitor-windows-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs once when the test assembly loads, before any test code, so Registry.LocalMachine finds
    /// the variable set and doesn't throw.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Path);
        Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", Path);
    }

    /// <summary>Sets (or, for null, removes) a string value of the service's registry key, as an installer would.</summary>
    internal static void InstallerWrites(string name, string? value)
    {
        // The JSON file that the registry key SOFTWARE\…\Monitor maps to under HKLM in this
        // folder.
        var file = System.IO.Path.Join(Path, "HKLM", "SOFTWARE", "DalvoTra Technologies", "Monitor.json");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        var values = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
        // Assigning null leaves an entry holding JSON null, so Remove then drops the name
        // entirely.
        values[name] = value;
        if (value is null)
            values.Remove(name);
        // Writes a temp file and then moves it over the target, the same way RegistryKey.SetValue
        // does, so a reader sees either the old file or the new one.
        File.WriteAllText(file + ".tmp", values.ToJsonString());
        File.Move(file + ".tmp", file, overwrite: true);
    }
}

public sealed class DeviceSecretsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("monitor-secrets-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The default key differs from the installer-written key. Test 289 saves under a third key to
    /// make a file that the default store must not accept.
    /// </summary>
    private WindowsDeviceCredentialStoreProvider CredentialStore(string registryKey = @"SOFTWARE\DalvoTra Technologies\MonitorTest")
        => new(NullLogger<WindowsDeviceCredentialStoreProvider>.Instance, registryKey, Path.Join(_dir, ".data"));

    /// <summary>
    /// Each call builds a new service provider, which gives every queue a meter factory and
    /// counters of its own.
    /// </summary>
    private static ScannerMetrics Metrics()
        => new(new ServiceCollection().AddMetrics().BuildServiceProvider().GetRequiredService<System.Diagnostics.Metrics.IMeterFactory>());

    private static QueuedAlert Alert(string payload)
        => new() { Id = Guid.NewGuid(), PayloadJson = payload, EnqueuedAt = DateTimeOffset.UtcNow };

    private string[] QueueFiles() => Directory.GetFiles(Path.Join(_dir, "queue"));

    [Fact]
    public void CredentialStore_SavesEncrypted_LoadsAfterRestart_AndInvalidates()
    {
        var credentials = new DeviceCredentials("device-key", "hub.example.net", "device-1");
        // There is no .data file yet, so Load returns null.
        Assert.Null(CredentialStore().Load());

        CredentialStore().Save(credentials);

        // The saved file doesn't parse as JSON, so the credentials aren't stored as plain
        // serialized text.
        Assert.ThrowsAny<JsonException>(() => JsonDocument.Parse(File.ReadAllBytes(Path.Join(_dir, ".data"))));
        // A new store instance reads the file back, as it would after a restart, and gets equal
        // credentials.
        Assert.Equal(credentials, CredentialStore().Load());

        CredentialStore().Invalidate();
        Assert.False(File.Exists(Path.Join(_dir, ".data")));
        Assert.Null(CredentialStore().Load());
    }

    [Fact]
    public void CredentialStore_CorruptOrForeignFile_LoadsNull()
    {
        var credentials = new DeviceCredentials("device-key", "hub.example.net", "device-1");
        var path = Path.Join(_dir, ".data");
        // A file saved under another registry key ("foreign") and the default store's own file
        // with its last byte flipped ("tampered"). The loop also tries plain JSON, and all three
        // must load as null.
        CredentialStore(@"SOFTWARE\DalvoTra Technologies\OtherDevice").Save(credentials);
        var foreign = File.ReadAllBytes(path);
        CredentialStore().Save(credentials);
        var tampered = File.ReadAllBytes(path);
        tampered[^1] ^= 1;

        foreach (var content in new[] { tampered, foreign, JsonSerializer.SerializeToUtf8Bytes(credentials) })
        {
            File.WriteAllBytes(path, content);
            Assert.Null(CredentialStore().Load());
        }
    }

    [Fact]
    public void AlertQueue_EncryptedOnDisk_ReadBackAfterRestart()
    {
        var alert = Alert("{\"sha1\":\"00\"}");
        new PersistentAlertQueue(_dir, new DpapiAlertQueueEncryption(), Metrics()).Enqueue(alert);

        // As with credentials, the queue file on disk isn't readable as JSON.
        Assert.ThrowsAny<JsonException>(() => JsonDocument.Parse(File.ReadAllBytes(Assert.Single(QueueFiles()))));
        var restarted = new PersistentAlertQueue(_dir, new DpapiAlertQueueEncryption(), Metrics());
        // A second queue over the same folder, with a new encryption instance, reads back the
        // alert written earlier.
        Assert.Equal(alert, Assert.Single(restarted.PeekBatch(10)).alert);
    }

    [Fact]
    public void AlertQueue_TamperedEntry_CountedCorruptAndDropped()
    {
        var metrics = Metrics();
        var queue = new PersistentAlertQueue(_dir, new DpapiAlertQueueEncryption(), metrics);
        var kept = Alert("kept");
        queue.Enqueue(kept);
        // Enqueue returns the entry's file name under the queue folder, which lets the test flip
        // that entry's last byte.
        var tamperedKey = queue.Enqueue(Alert("tampered"));
        var tamperedPath = Path.Join(_dir, "queue", tamperedKey);
        var bytes = File.ReadAllBytes(tamperedPath);
        bytes[^1] ^= 1;
        File.WriteAllBytes(tamperedPath, bytes);

        // PeekBatch returns only the intact entry, deletes the tampered file and counts it once as
        // corrupt.
        Assert.Equal(kept, Assert.Single(queue.PeekBatch(10)).alert);
        Assert.False(File.Exists(tamperedPath));
        Assert.Equal(1, metrics.SnapshotAndReset().QueueEntriesCorrupt);
    }

    [Fact]
    public void AlertQueue_RotatedKey_IsKeptAndOldEntriesNoLongerDecrypt()
    {
        var encryption = new DpapiAlertQueueEncryption();
        var queue = new PersistentAlertQueue(_dir, encryption, Metrics());
        queue.Enqueue(Alert("before"));
        // Rotating between the two enqueues leaves "before" under the old key.
        encryption.RotateKey();
        var after = Alert("after");
        queue.Enqueue(after);

        var restarted = new PersistentAlertQueue(_dir, new DpapiAlertQueueEncryption(), Metrics());
        // A restart with a new encryption instance decrypts only "after", so the rotated key was
        // kept, and the "before" file no longer exists.
        Assert.Equal(after, Assert.Single(restarted.PeekBatch(10)).alert);
        Assert.Single(QueueFiles());
    }

    [Fact]
    public void ProvisioningKey_IsRead_AndRegistrationId_IsGeneratedOnceThenReused()
    {
        // A provisioning key built with an all-zero 32-byte key, written where the installer would
        // write it.
        var payload = ProvisioningKeyCodec.Encode("0ne00000001", Convert.ToBase64String(new byte[32]));
        WindowsStandInFolder.InstallerWrites("ProvisioningKey", payload);
        // Removing RegistrationId makes the provider generate one.
        WindowsStandInFolder.InstallerWrites("RegistrationId", null);

        var first = new WindowsProvisioningKeyProvider(NullLogger<WindowsProvisioningKeyProvider>.Instance);
        Assert.Equal(payload, first.GetProvisioningKey());
        var id = first.GetRegistrationId();

        // At least 16 characters drawn from letters, digits, '_' and '-'.
        Assert.Matches("^[A-Za-z0-9_-]{16,}$", id);
        // A second provider returns the same id, so the generated id was stored and reused.
        Assert.Equal(id, new WindowsProvisioningKeyProvider(NullLogger<WindowsProvisioningKeyProvider>.Instance).GetRegistrationId());
    }

    /// <summary>
    /// A stored valid 32-character lowercase hex id is kept. A missing or malformed value is
    /// replaced by a newly generated one.
    /// </summary>
    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef", true)]
    [InlineData(null, false)]
    [InlineData("NOT-A-PSEUDONYM", false)]
    public void PseudonymId_IsLoaded_OrGeneratedAndStored(string? stored, bool kept)
    {
        WindowsStandInFolder.InstallerWrites("PseudonymId", stored);

        var id = new PseudonymIdProvider(new RegistryPseudonymIdStore()).PseudonymId;

        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(kept, id == stored);
        // A second provider sees the same id, so a generated id was written back.
        Assert.Equal(id, new PseudonymIdProvider(new RegistryPseudonymIdStore()).PseudonymId);
    }
}
