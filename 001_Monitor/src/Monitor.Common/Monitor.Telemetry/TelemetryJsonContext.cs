#pragma warning disable
namespace Monitor.Telemetry
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using Monitor.Abstraction.Models;
    using Monitor.Telemetry.D2C;

    internal partial class TelemetryJsonContext : JsonSerializerContext
    {
        private static JsonPropertyInfo[] D2cFilePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties =
            [
                JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, new JsonPropertyInfoValues<global::System.String>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Monitor.Telemetry.D2C.D2cFile),
                    Converter = null,
                    Getter = static obj => ((global::Monitor.Telemetry.D2C.D2cFile)obj).Sha1,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Sha1",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Monitor.Telemetry.D2C.D2cFile).GetProperty("Sha1", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, new JsonPropertyInfoValues<global::System.String>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Monitor.Telemetry.D2C.D2cFile),
                    Converter = null,
                    Getter = static obj => ((global::Monitor.Telemetry.D2C.D2cFile)obj).Path,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Path",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Monitor.Telemetry.D2C.D2cFile).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, new JsonPropertyInfoValues<global::System.String>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Monitor.Telemetry.D2C.D2cFile),
                    Converter = null,
                    Getter = static obj => ((global::Monitor.Telemetry.D2C.D2cFile)obj).PreviousPath,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "PreviousPath",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Monitor.Telemetry.D2C.D2cFile).GetProperty("PreviousPath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo<global::System.Int64>(options, new JsonPropertyInfoValues<global::System.Int64>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Monitor.Telemetry.D2C.D2cFile),
                    Converter = null,
                    Getter = static obj => ((global::Monitor.Telemetry.D2C.D2cFile)obj).Size,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Size",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Monitor.Telemetry.D2C.D2cFile).GetProperty("Size", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Int64), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo<global::Monitor.Abstraction.Models.StorageDeviceInfo>(options, new JsonPropertyInfoValues<global::Monitor.Abstraction.Models.StorageDeviceInfo>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Monitor.Telemetry.D2C.D2cFile),
                    Converter = null,
                    Getter = static obj => ((global::Monitor.Telemetry.D2C.D2cFile)obj).Storage,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Storage",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Monitor.Telemetry.D2C.D2cFile).GetProperty("Storage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::Monitor.Abstraction.Models.StorageDeviceInfo), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
            ];
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            
            properties[3].IsRequired = true;
            
            properties[4].IsRequired = true;
            return properties;
        }

        private void D2cFileSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Monitor.Telemetry.D2C.D2cFile? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_sha1, value.Sha1);
            writer.WriteString(PropName_path, value.Path);
            if (value.PreviousPath is { } PreviousPath__value)
            {
                writer.WriteString(PropName_previousPath, PreviousPath__value);
            }
            writer.WriteNumber(PropName_size, value.Size);
            writer.WritePropertyName(PropName_storage);
            StorageDeviceInfoSerializeHandler(writer, value.Storage);
            writer.WriteEndObject();
        }
        private static JsonParameterInfoValues[] D2cFileCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Sha1",
                ParameterType = typeof(global::System.String),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Path",
                ParameterType = typeof(global::System.String),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "PreviousPath",
                ParameterType = typeof(global::System.String),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Size",
                ParameterType = typeof(global::System.Int64),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Storage",
                ParameterType = typeof(global::Monitor.Abstraction.Models.StorageDeviceInfo),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true
            }
        };
        public JsonTypeInfo<global::Monitor.Telemetry.D2C.D2cProcess> D2cProcess
        {
            get => _D2cProcess ??= (JsonTypeInfo<global::Monitor.Telemetry.D2C.D2cProcess>)Options.GetTypeInfo(typeof(global::Monitor.Telemetry.D2C.D2cProcess));
        }

        private JsonTypeInfo<global::Monitor.Telemetry.D2C.D2cProcess> Create_D2cProcess(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Monitor.Telemetry.D2C.D2cProcess>(options, out JsonTypeInfo<global::Monitor.Telemetry.D2C.D2cProcess> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Monitor.Telemetry.D2C.D2cProcess> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Monitor.Telemetry.D2C.D2cProcess()
                    {
                        Name = (global::System.String)args[0],
                        Path = (global::System.String)args[1],
                        User = (global::Monitor.Telemetry.D2C.D2cUser)args[2]
                    },
                    PropertyMetadataInitializer = _ => D2cProcessPropInit(options),
                    ConstructorParameterMetadataInitializer = D2cProcessCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Monitor.Telemetry.D2C.D2cProcess).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = D2cProcessSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] D2cProcessPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties =
            [
                JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, new JsonPropertyInfoValues<global::System.String>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Monitor.Telemetry.D2C.D2cProcess),
                    Converter = null,
                    Getter = static obj => ((global::Monitor.Telemetry.D2C.D2cProcess)obj).Name,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Name",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Monitor.Telemetry.D2C.D2cProcess).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, new JsonPropertyInfoValues<global::System.String>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Monitor.Telemetry.D2C.D2cProcess),
                    Converter = null,
                    Getter = static obj => ((global::Monitor.Telemetry.D2C.D2cProcess)obj).Path,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Path",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Monitor.Telemetry.D2C.D2cProcess).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo<global::Monitor.Telemetry.D2C.D2cUser>(options, new JsonPropertyInfoValues<global::Monitor.Telemetry.D2C.D2cUser>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Monitor.Telemetry.D2C.D2cProcess),
                    Converter = null,
                    Getter = static obj => ((global::Monitor.Telemetry.D2C.D2cProcess)obj).User,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "User",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Monitor.Telemetry.D2C.D2cProcess).GetProperty("User", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::Monitor.Telemetry.D2C.D2cUser), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                })
            ];
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            
            properties[1].IsRequired = true;
            
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        private void D2cProcessSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Monitor.Telemetry.D2C.D2cProcess? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_path, value.Path);
            writer.WritePropertyName(PropName_user);
            D2cUserSerializeHandler(writer, value.User);
            writer.WriteEndObject();
        }
        private static JsonParameterInfoValues[] D2cProcessCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(global::System.String),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Path",
                ParameterType = typeof(global::System.String),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "User",
                ParameterType = typeof(global::Monitor.Telemetry.D2C.D2cUser),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };

        public JsonTypeInfo<global::Monitor.Telemetry.D2C.D2cSession> D2cSession
        {
            get => _D2cSession ??= (JsonTypeInfo<global::Monitor.Telemetry.D2C.D2cSession>)Options.GetTypeInfo(typeof(global::Monitor.Telemetry.D2C.D2cSession));
        }

        private JsonTypeInfo<global::Monitor.Telemetry.D2C.D2cSession> Create_D2cSession(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Monitor.Telemetry.D2C.D2cSession>(options, out JsonTypeInfo<global::Monitor.Telemetry.D2C.D2cSession> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Monitor.Telemetry.D2C.D2cSession> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Monitor.Telemetry.D2C.D2cSession()
                    {
                        Users = (global::System.Collections.Generic.IReadOnlyList<global::Monitor.Telemetry.D2C.D2cUser>)args[0]
                    },
                    PropertyMetadataInitializer = _ => D2cSessionPropInit(options),
                    ConstructorParameterMetadataInitializer = D2cSessionCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Monitor.Telemetry.D2C.D2cSession).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = D2cSessionSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] D2cSessionPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties =
            [
                JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Monitor.Telemetry.D2C.D2cUser>>(options, new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Monitor.Telemetry.D2C.D2cUser>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Monitor.Telemetry.D2C.D2cSession),
                    Converter = null,
                    Getter = static obj => ((global::Monitor.Telemetry.D2C.D2cSession)obj).Users,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Users",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Monitor.Telemetry.D2C.D2cSession).GetProperty("Users", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::Monitor.Telemetry.D2C.D2cUser>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                })
            ];
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            
            return properties;
        }

        private void D2cSessionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Monitor.Telemetry.D2C.D2cSession? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_users);
            IReadOnlyListD2cUserSerializeHandler(writer, value.Users);
            writer.WriteEndObject();
        }
        private static JsonParameterInfoValues[] D2cSessionCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Users",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Monitor.Telemetry.D2C.D2cUser>),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };

        public JsonTypeInfo<global::Monitor.Telemetry.D2C.D2cUser> D2cUser
        {
            get => _D2cUser ??= (JsonTypeInfo<global::Monitor.Telemetry.D2C.D2cUser>)Options.GetTypeInfo(typeof(global::Monitor.Telemetry.D2C.D2cUser));
        }
    }
}
#pragma warning restore
