/*
 * Checks what each provider answers off Windows, where its platform calls fail: false, null, an
 * empty list, the path unchanged, or an empty serial. On Windows the test returns at once. Every
 * provider is resolved from the same container that the other file-activity tests use.
 */
using Microsoft.Extensions.DependencyInjection;
using Monitor.Abstraction.Providers;
using Monitor.Windows.Etw;
using Monitor.Windows.Process;

namespace Monitor.Tests;

public class FileActivityProviderTests
{
    [Fact]
    public void WithoutTheWindowsCallsEachProviderGivesItsAnswerForAFailedLookup()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        using var folder = new FileActivityFolder();
        var file = folder.Write("a.jpg", [1]);
        var pid = (uint)Environment.ProcessId;
        // Passed unchanged to ResolveUser.
        byte[] localSystemSid = [1, 1, 0, 0, 0, 0, 0, 5, 18, 0, 0, 0];
        using var services = FileActivityHost.Build(new FakeKernelTrace(), new FakePrefilter());

        Assert.False(KernelTraceRunner.ProcessIdToSessionId(pid, out _));
        Assert.False(services.GetRequiredService<IWindowsImagePathResolver>().TryGetImagePath(pid, out _));
        Assert.Null(services.GetRequiredService<IProcessSidResolver>().TryGetSidBytes(pid));
        Assert.Null(services.GetRequiredService<IProcessInfoProvider>().GetProcessInfo(pid));
        Assert.Null(services.GetRequiredService<IProcessUserResolver>().ResolveUser(localSystemSid));
        Assert.Empty(services.GetRequiredService<IActiveSessionProvider>().GetActiveSessions());
        // A device path comes back unchanged instead of being mapped to a drive letter.
        Assert.Equal(@"\Device\HarddiskVolume3\a.jpg", services.GetRequiredService<IFilePathNormalizer>().TryNormalize(@"\Device\HarddiskVolume3\a.jpg"));
        Assert.Equal(string.Empty, services.GetRequiredService<IStorageDeviceInfoProvider>().GetStorageDeviceInfo(file).Serial);
    }
}
