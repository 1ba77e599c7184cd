/*
 * Wraps the krabsetw KernelTrace behind IKernelTrace, forwarding each call unchanged. Start blocks
 * until Stop is called.
 */
using Microsoft.O365.Security.ETW;
using Microsoft.O365.Security.ETW.Kernel;

namespace Monitor.Windows.Etw;

/// <summary>The kernel trace session of krabsetw's <see cref="KernelTrace"/>.</summary>
internal sealed class KrabsKernelTrace : IKernelTrace
{
    private readonly KernelTrace _trace = new();

    public void Enable(FileInitIoProvider provider) => _trace.Enable(provider);

    public void Enable(ProcessProvider provider) => _trace.Enable(provider);

    public void Start() => _trace.Start();

    public void Stop() => _trace.Stop();

    public void Dispose() => _trace.Dispose();
}
