using Monitor.Abstraction.Models;
using Monitor.Telemetry.D2C;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Monitor.Telemetry;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
// Telemetry payload types
[JsonSerializable(typeof(DetectionPayload))]
[JsonSerializable(typeof(ProcessEventPayload))]
[JsonSerializable(typeof(UserPayload))]
[JsonSerializable(typeof(List<UserPayload>))]
[JsonSerializable(typeof(FilePayload))]
[JsonSerializable(typeof(DevicePayload))]
[JsonSerializable(typeof(DetectionContext))]
// D2C envelope types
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
// Metrics summary types
[JsonSerializable(typeof(MetricsSummaryPayload))]
internal partial class TelemetryJsonContext : JsonSerializerContext { }
