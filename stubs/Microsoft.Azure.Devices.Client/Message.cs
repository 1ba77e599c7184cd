// Stand-in for the IoT Hub device SDK's Message: a device-to-cloud message body with its properties.
namespace Microsoft.Azure.Devices.Client;

public sealed class Message : IDisposable
{
    private readonly byte[] _body;

    public Message(byte[] byteArray) => _body = byteArray;

    public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

    public string? ContentType { get; set; }

    public string? ContentEncoding { get; set; }

    public byte[] GetBytes() => _body;

    public void Dispose()
    {
    }
}
