// Stand-in for krabsetw's kernel providers (Microsoft.O365.Security.ETW.Kernel): a provider enabled on a KernelTrace
// hands the trace's records of its kind to OnEvent.
namespace Microsoft.O365.Security.ETW.Kernel;

/// <summary>A kernel event source enabled on a <see cref="KernelTrace"/>.</summary>
public abstract class KernelProvider
{
    public event Action<IEventRecord>? OnEvent;

    internal void Raise(IEventRecord record) => OnEvent?.Invoke(record);
}

/// <summary>File I/O records (create, cleanup, set-information, delete, rename).</summary>
public sealed class FileInitIoProvider : KernelProvider;

/// <summary>Process start, rundown and stop records.</summary>
public sealed class ProcessProvider : KernelProvider;
