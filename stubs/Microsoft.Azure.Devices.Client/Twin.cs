// Stand-in for the IoT Hub SDK's twin types: a device twin's property collections, held as JSON.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Shared;

public class TwinCollection
{
    private readonly JObject _json;

    public TwinCollection()
        : this("{}")
    {
    }

    public TwinCollection(string twinJson) => _json = JObject.Parse(twinJson);

    public object? this[string propertyName]
    {
        set => _json[propertyName] = value is null ? JValue.CreateNull() : JToken.FromObject(value);
    }

    /// <summary>The collection's <c>$version</c>, 0 when it has none.</summary>
    public long Version => _json.Value<long?>("$version") ?? 0;

    public string ToJson(Formatting formatting = Formatting.None) => _json.ToString(formatting);
}

public class TwinProperties
{
    public TwinCollection Desired { get; set; } = new();
}

public class Twin(TwinProperties twinProperties)
{
    public TwinProperties Properties { get; set; } = twinProperties;
}
