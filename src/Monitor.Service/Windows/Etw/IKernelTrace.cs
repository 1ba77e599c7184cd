/*
 * Wraps a kernel ETW trace that enables file-I/O and process providers, starts, stops and is
 * disposable.
 */
using Microsoft.O365.Security.ETW;
using Microsoft.O365.Security.ETW.Kernel;

namespace Monitor.Windows.Etw;

internal interface IKernelTrace : IDisposable
{
    void Enable(FileInitIoProvider provider);

    void Enable(ProcessProvider provider);

    void Start();

    void Stop();
}
