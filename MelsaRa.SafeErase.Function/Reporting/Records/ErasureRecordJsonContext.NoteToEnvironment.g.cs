#pragma warning disable CS0162, CS0219, CS1591, SYSLIB1222

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
    internal sealed partial class ErasureRecordJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void ErasureRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_schema, value.Schema);
            writer.WriteString(PropName_recordId, value.RecordId);
            writer.WritePropertyName(PropName_sequence);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Sequence, NullableInt64);
            writer.WriteString(PropName_previousRecordHash, value.PreviousRecordHash);
            writer.WritePropertyName(PropName_product);
            RecordProductSerializeHandler(writer, value.Product);
            writer.WritePropertyName(PropName_host);
            RecordHostSerializeHandler(writer, value.Host);
            writer.WritePropertyName(PropName_operator);
            RecordOperatorSerializeHandler(writer, value.Operator);
            writer.WritePropertyName(PropName_job);
            RecordJobSerializeHandler(writer, value.Job);
            writer.WritePropertyName(PropName_method);
            RecordMethodSerializeHandler(writer, value.Method);
            writer.WritePropertyName(PropName_targets);
            ListRecordTargetSerializeHandler(writer, value.Targets);
            writer.WritePropertyName(PropName_items);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Items, this.RecordItems);
            writer.WriteBoolean(PropName_anonymized, value.Anonymized);
            global::MelsaRa.SafeErase.Function.Reporting.Records.RecordReset? __value_reset = value.Reset;
            if (__value_reset != null)
            {
                writer.WritePropertyName(PropName_reset);
                RecordResetSerializeHandler(writer, __value_reset);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote> ErasureRecordDeletionNote
        {
            get => _ErasureRecordDeletionNote ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote>)Options.GetTypeInfo(typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote> Create_ErasureRecordDeletionNote(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote> objectInfo = new()
                {
                    ObjectCreator = static () => new global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ErasureRecordDeletionNotePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = ErasureRecordDeletionNoteSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ErasureRecordDeletionNotePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[11];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).Schema,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).Schema = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Schema",
                JsonPropertyName = "schema",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetProperty("Schema", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).NoteId,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).NoteId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NoteId",
                JsonPropertyName = "noteId",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetProperty("NoteId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Type.EmptyTypes, modifiers: null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info1);
            properties[1].IsRequired = true;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).Sequence,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).Sequence = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sequence",
                JsonPropertyName = "sequence",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetProperty("Sequence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Type.EmptyTypes, modifiers: null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info2);
            properties[2].IsRequired = true;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).PreviousRecordHash,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).PreviousRecordHash = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PreviousRecordHash",
                JsonPropertyName = "previousRecordHash",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetProperty("PreviousRecordHash", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsRequired = true;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).DeletedRecordId,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).DeletedRecordId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeletedRecordId",
                JsonPropertyName = "deletedRecordId",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetProperty("DeletedRecordId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Type.EmptyTypes, modifiers: null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info4);
            properties[4].IsRequired = true;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).DeletedSequence,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).DeletedSequence = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeletedSequence",
                JsonPropertyName = "deletedSequence",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetProperty("DeletedSequence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Type.EmptyTypes, modifiers: null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info5);
            properties[5].IsRequired = true;

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).DeletedRecordHash,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).DeletedRecordHash = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeletedRecordHash",
                JsonPropertyName = "deletedRecordHash",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetProperty("DeletedRecordHash", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            properties[6].IsRequired = true;
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).DeletedUtc,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).DeletedUtc = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeletedUtc",
                JsonPropertyName = "deletedUtc",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetProperty("DeletedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTime), global::System.Type.EmptyTypes, modifiers: null)
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info7);
            properties[7].IsRequired = true;

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).Account,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).Account = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Account",
                JsonPropertyName = "account",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetProperty("Account", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info8);
            properties[8].IsRequired = true;

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordProduct>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).Product,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).Product = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Product",
                JsonPropertyName = "product",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetProperty("Product", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordProduct), global::System.Type.EmptyTypes, modifiers: null)
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordProduct>(options, info9);
            properties[9].IsRequired = true;
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordHost>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).Host,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote)obj).Host = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Host",
                JsonPropertyName = "host",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote).GetProperty("Host", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordHost), global::System.Type.EmptyTypes, modifiers: null)
            };

            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordHost>(options, info10);
            properties[10].IsRequired = true;
            properties[10].IsGetNullable = false;
            properties[10].IsSetNullable = false;

            return properties;
        }

        private void ErasureRecordDeletionNoteSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_schema, value.Schema);
            writer.WriteString(PropName_noteId, value.NoteId);
            writer.WriteNumber(PropName_sequence, value.Sequence);
            writer.WriteString(PropName_previousRecordHash, value.PreviousRecordHash);
            writer.WriteString(PropName_deletedRecordId, value.DeletedRecordId);
            writer.WriteNumber(PropName_deletedSequence, value.DeletedSequence);
            writer.WriteString(PropName_deletedRecordHash, value.DeletedRecordHash);
            writer.WriteString(PropName_deletedUtc, value.DeletedUtc);
            writer.WriteString(PropName_account, value.Account);
            writer.WritePropertyName(PropName_product);
            RecordProductSerializeHandler(writer, value.Product);
            writer.WritePropertyName(PropName_host);
            RecordHostSerializeHandler(writer, value.Host);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.NistMethod> NistMethod
        {
            get => _NistMethod ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.NistMethod>)Options.GetTypeInfo(typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.NistMethod));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.NistMethod> Create_NistMethod(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.NistMethod>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.NistMethod> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.NistMethod>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.NistMethod>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification> RecordClassification
        {
            get => _RecordClassification ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification>)Options.GetTypeInfo(typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification> Create_RecordClassification(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification?> NullableRecordClassification
        {
            get => _NullableRecordClassification ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification?>)Options.GetTypeInfo(typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification?> Create_NullableRecordClassification(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition> RecordDisposition
        {
            get => _RecordDisposition ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition>)Options.GetTypeInfo(typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition> Create_RecordDisposition(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition?> NullableRecordDisposition
        {
            get => _NullableRecordDisposition ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition?>)Options.GetTypeInfo(typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition?> Create_NullableRecordDisposition(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordEnvironment> RecordEnvironment
        {
            get => _RecordEnvironment ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordEnvironment>)Options.GetTypeInfo(typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordEnvironment));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordEnvironment> Create_RecordEnvironment(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordEnvironment>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordEnvironment> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordEnvironment>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordEnvironment>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS1591, SYSLIB1222
