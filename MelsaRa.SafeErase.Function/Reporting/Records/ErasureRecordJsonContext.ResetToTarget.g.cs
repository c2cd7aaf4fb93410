using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using MelsaRa.SafeErase.Function.Reporting.Records;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
    internal sealed partial class ErasureRecordJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<RecordProduct> Create_RecordProduct(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Reporting.Records.RecordProduct>(options, out JsonTypeInfo<Reporting.Records.RecordProduct> jsonTypeInfo))
            {
                JsonObjectInfoValues<Reporting.Records.RecordProduct> objectInfo = new JsonObjectInfoValues<Reporting.Records.RecordProduct>
                {
                    ObjectCreator = () =>
                    {
                        return new Reporting.Records.RecordProduct();
                    },
                    PropertyMetadataInitializer = _ => RecordProductPropInit(options),
                    ConstructorAttributeProviderFactory = () => typeof(Reporting.Records.RecordProduct).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = RecordProductSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Reporting.Records.RecordProduct>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] RecordProductPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];

            JsonPropertyInfoValues<global::System.String> info0 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Reporting.Records.RecordProduct),
                Converter = null,
                Getter = static obj => ((Reporting.Records.RecordProduct)obj).Name,
                Setter = static (obj, value) => ((Reporting.Records.RecordProduct)obj).Name = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Name",
                JsonPropertyName = "name",
                AttributeProviderFactory = static () => typeof(Reporting.Records.RecordProduct).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<global::System.String> info1 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Reporting.Records.RecordProduct),
                Converter = null,
                Getter = static obj => ((Reporting.Records.RecordProduct)obj).Version,
                Setter = static (obj, value) => ((Reporting.Records.RecordProduct)obj).Version = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Version",
                JsonPropertyName = "version",
                AttributeProviderFactory = static () => typeof(Reporting.Records.RecordProduct).GetProperty("Version", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            JsonPropertyInfoValues<global::System.String> info2 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Reporting.Records.RecordProduct),
                Converter = null,
                Getter = static obj => ((Reporting.Records.RecordProduct)obj).Build,
                Setter = static (obj, value) => ((Reporting.Records.RecordProduct)obj).Build = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Build",
                JsonPropertyName = "build",
                AttributeProviderFactory = static () => typeof(Reporting.Records.RecordProduct).GetProperty("Build", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);
            properties[2].IsRequired = true;

            JsonPropertyInfoValues<global::System.String> info3 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Reporting.Records.RecordProduct),
                Converter = null,
                Getter = static obj => ((Reporting.Records.RecordProduct)obj).Edition,
                Setter = static (obj, value) => ((Reporting.Records.RecordProduct)obj).Edition = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Edition",
                JsonPropertyName = "edition",
                AttributeProviderFactory = static () => typeof(Reporting.Records.RecordProduct).GetProperty("Edition", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);
            properties[3].IsRequired = true;
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            return properties;
        }

        private void RecordProductSerializeHandler(Utf8JsonWriter writer, Reporting.Records.RecordProduct? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_version, value.Version);
            writer.WriteString(PropName_build, value.Build);
            writer.WriteString(PropName_edition, value.Edition);
            writer.WriteEndObject();
        }

        public JsonTypeInfo<RecordReset> RecordReset
        {
            get
            {
                _RecordReset ??= (JsonTypeInfo<Reporting.Records.RecordReset>)Options.GetTypeInfo(typeof(Reporting.Records.RecordReset));
                return _RecordReset!;
            }
        }

        private JsonTypeInfo<RecordReset> Create_RecordReset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Reporting.Records.RecordReset>(options, out JsonTypeInfo<Reporting.Records.RecordReset> jsonTypeInfo))
            {
                JsonObjectInfoValues<Reporting.Records.RecordReset> objectInfo = new JsonObjectInfoValues<Reporting.Records.RecordReset>
                {
                    ObjectCreator = () =>
                    {
                        return new Reporting.Records.RecordReset();
                    },
                    PropertyMetadataInitializer = _ => RecordResetPropInit(options),
                    ConstructorAttributeProviderFactory = () => typeof(Reporting.Records.RecordReset).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = RecordResetSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Reporting.Records.RecordReset>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] RecordResetPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[6];

            JsonPropertyInfoValues<global::System.String> info0 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Reporting.Records.RecordReset),
                Converter = null,
                Getter = static obj => ((Reporting.Records.RecordReset)obj).Method,
                Setter = static (obj, value) => ((Reporting.Records.RecordReset)obj).Method = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Method",
                JsonPropertyName = "method",
                AttributeProviderFactory = static () => typeof(Reporting.Records.RecordReset).GetProperty("Method", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<global::System.String> info1 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Reporting.Records.RecordReset),
                Converter = null,
                Getter = static obj => ((Reporting.Records.RecordReset)obj).WindowsBefore,
                Setter = static (obj, value) => ((Reporting.Records.RecordReset)obj).WindowsBefore = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "WindowsBefore",
                JsonPropertyName = "windowsBefore",
                AttributeProviderFactory = static () => typeof(Reporting.Records.RecordReset).GetProperty("WindowsBefore", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1].IsRequired = true;

            JsonPropertyInfoValues<global::System.DateTime> info2 = new JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Reporting.Records.RecordReset),
                Converter = null,
                Getter = static obj => ((Reporting.Records.RecordReset)obj).PreparedUtc,
                Setter = static (obj, value) => ((Reporting.Records.RecordReset)obj).PreparedUtc = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "PreparedUtc",
                JsonPropertyName = "preparedUtc",
                AttributeProviderFactory = static () => typeof(Reporting.Records.RecordReset).GetProperty("PreparedUtc", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info2);
            properties[2].IsRequired = true;

            JsonPropertyInfoValues<global::System.String> info3 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Reporting.Records.RecordReset),
                Converter = null,
                Getter = static obj => ((Reporting.Records.RecordReset)obj).Trim,
                Setter = static (obj, value) => ((Reporting.Records.RecordReset)obj).Trim = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Trim",
                JsonPropertyName = "trim",
                AttributeProviderFactory = static () => typeof(Reporting.Records.RecordReset).GetProperty("Trim", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);
            properties[3].IsRequired = true;

            JsonPropertyInfoValues<global::System.String> info4 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Reporting.Records.RecordReset),
                Converter = null,
                Getter = static obj => ((Reporting.Records.RecordReset)obj).Note,
                Setter = static (obj, value) => ((Reporting.Records.RecordReset)obj).Note = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Note",
                JsonPropertyName = "note",
                AttributeProviderFactory = static () => typeof(Reporting.Records.RecordReset).GetProperty("Note", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info4);
            properties[4].IsRequired = true;
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            JsonPropertyInfoValues<global::System.String> info5 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Reporting.Records.RecordReset),
                Converter = null,
                Getter = static obj => ((Reporting.Records.RecordReset)obj).Authorization,
                Setter = static (obj, value) => ((Reporting.Records.RecordReset)obj).Authorization = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Authorization",
                JsonPropertyName = "authorization",
                AttributeProviderFactory = static () => typeof(Reporting.Records.RecordReset).GetProperty("Authorization", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info5);
            properties[5].IsRequired = true;

            return properties;
        }

        private void RecordResetSerializeHandler(Utf8JsonWriter writer, Reporting.Records.RecordReset? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_method, value.Method);
            writer.WriteString(PropName_windowsBefore, value.WindowsBefore);
            writer.WriteString(PropName_preparedUtc, value.PreparedUtc);
            writer.WriteString(PropName_trim, value.Trim);
            writer.WriteString(PropName_note, value.Note);
            writer.WriteString(PropName_authorization, value.Authorization);
            writer.WriteEndObject();
        }

        public JsonTypeInfo<RecordStatus> RecordStatus
        {
            get
            {
                _RecordStatus ??= (JsonTypeInfo<Reporting.Records.RecordStatus>)Options.GetTypeInfo(typeof(Reporting.Records.RecordStatus));
                return _RecordStatus!;
            }
        }

        private JsonTypeInfo<RecordStatus> Create_RecordStatus(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Reporting.Records.RecordStatus>(options, out JsonTypeInfo<Reporting.Records.RecordStatus> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Reporting.Records.RecordStatus>(options, JsonMetadataServices.GetEnumConverter<Reporting.Records.RecordStatus>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<RecordTarget> RecordTarget
        {
            get
            {
                _RecordTarget ??= (JsonTypeInfo<Reporting.Records.RecordTarget>)Options.GetTypeInfo(typeof(Reporting.Records.RecordTarget));
                return _RecordTarget!;
            }
        }

        private JsonTypeInfo<RecordTarget> Create_RecordTarget(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Reporting.Records.RecordTarget>(options, out JsonTypeInfo<Reporting.Records.RecordTarget> jsonTypeInfo))
            {
                JsonObjectInfoValues<Reporting.Records.RecordTarget> objectInfo = new JsonObjectInfoValues<Reporting.Records.RecordTarget>
                {
                    ObjectCreator = () =>
                    {
                        return new Reporting.Records.RecordTarget();
                    },
                    PropertyMetadataInitializer = _ => RecordTargetPropInit(options),
                    ConstructorAttributeProviderFactory = () => typeof(Reporting.Records.RecordTarget).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = RecordTargetSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Reporting.Records.RecordTarget>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
