using Monitor.Telemetry.D2C;
using System.Text.Json.Serialization;

namespace Monitor.Telemetry;


[JsonSerializable(typeof(DetectionPayload))]
[JsonSerializable(typeof(ProcessEventPayload))]
[JsonSerializable(typeof(UserPayload))]
[JsonSerializable(typeof(List<UserPayload>))]
[JsonSerializable(typeof(FilePayload))]
[JsonSerializable(typeof(DevicePayload))]
[JsonSerializable(typeof(DetectionContext))]

[JsonSerializable(typeof(D2cEnvelope))]
[JsonSerializable(typeof(D2cDevice))]
[JsonSerializable(typeof(D2cEvent))]
[JsonSerializable(typeof(D2cFile))]
[JsonSerializable(typeof(D2cProcess))]
[JsonSerializable(typeof(D2cUser))]
[JsonSerializable(typeof(D2cSession))]
[JsonSerializable(typeof(D2cEvent[]))]
[JsonSerializable(typeof(D2cUser[]))]
[JsonSerializable(typeof(List<D2cEvent>))]
[JsonSerializable(typeof(List<D2cUser>))]

[JsonSerializable(typeof(MetricsSummaryPayload))]

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
internal partial class TelemetryJsonContext : JsonSerializerContext;
