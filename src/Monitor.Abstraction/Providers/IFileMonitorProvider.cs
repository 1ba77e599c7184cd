/*
 * Start takes a cancellation token and returns a channel reader of FileSystemEvent items.
 */
namespace Monitor.Abstraction.Providers;

using Monitor.Abstraction.Models;

public interface IFileMonitorProvider
{
    System.Threading.Channels.ChannelReader<FileSystemEvent> Start(CancellationToken cancellationToken);
}
