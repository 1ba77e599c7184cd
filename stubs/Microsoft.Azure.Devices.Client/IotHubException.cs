// Stand-in for the IoT Hub device SDK's IotHubException: a hub failure, transient or not.
namespace Microsoft.Azure.Devices.Client.Exceptions;

public class IotHubException(string message, bool isTransient) : Exception(message)
{
    public bool IsTransient { get; } = isTransient;
}
