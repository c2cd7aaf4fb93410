#nullable enable

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordItem>))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.37416")]
    internal sealed partial class ErasureRecordJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord>? _ErasureRecord;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecordDeletionNote>? _ErasureRecordDeletionNote;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.NistMethod>? _NistMethod;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification>? _RecordClassification;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordClassification?>? _NullableRecordClassification;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition>? _RecordDisposition;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition?>? _NullableRecordDisposition;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordEnvironment>? _RecordEnvironment;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordError>? _RecordError;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordHost>? _RecordHost;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordItem>? _RecordItem;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordItems>? _RecordItems;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordJob>? _RecordJob;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordJobType>? _RecordJobType;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordMediaType>? _RecordMediaType;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordMediaType?>? _NullableRecordMediaType;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordMethod>? _RecordMethod;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordOperator>? _RecordOperator;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordOverrideReason>? _RecordOverrideReason;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordOverrideReason?>? _NullableRecordOverrideReason;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordPartition>? _RecordPartition;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordPass>? _RecordPass;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordPassPattern>? _RecordPassPattern;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordProduct>? _RecordProduct;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordReset>? _RecordReset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordStatus>? _RecordStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordTarget>? _RecordTarget;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordTargetKind>? _RecordTargetKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordTargetResult>? _RecordTargetResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordTechnique>? _RecordTechnique;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordVerification>? _RecordVerification;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.VerificationMethod>? _VerificationMethod;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.VerificationResult>? _VerificationResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordError>>? _ListRecordError;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordItem>>? _ListRecordItem;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordPass>>? _ListRecordPass;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordTarget>>? _ListRecordTarget;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>? _DateTime;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?>? _NullableDateTime;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>? _Guid;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>? _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>? _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?>? _NullableInt64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;

        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord> ErasureRecord
        {
            get => _ErasureRecord ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord>)Options.GetTypeInfo(typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord> Create_ErasureRecord(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord>
                {
                    ObjectCreator = () => new global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord(),
                    PropertyMetadataInitializer = _ => ErasureRecordPropInit(options),
                    ConstructorAttributeProviderFactory = () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ErasureRecordSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ErasureRecordPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[13];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Schema,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Schema = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Schema",
                JsonPropertyName = "schema",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("Schema", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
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
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).RecordId,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).RecordId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RecordId",
                JsonPropertyName = "recordId",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("RecordId", InstanceMemberBindingFlags, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info1);
                properties[1].IsRequired = true;
                    
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<long>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Sequence,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Sequence = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sequence",
                JsonPropertyName = "sequence",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("Sequence", InstanceMemberBindingFlags, binder: null, typeof(global::System.Nullable<long>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<long>>(options, info2);
                properties[2].IsRequired = true;
                    
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).PreviousRecordHash,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).PreviousRecordHash = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PreviousRecordHash",
                JsonPropertyName = "previousRecordHash",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("PreviousRecordHash", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
                properties[3].IsRequired = true;
                    
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordProduct>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Product,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Product = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Product",
                JsonPropertyName = "product",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("Product", InstanceMemberBindingFlags, binder: null, typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordProduct), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordProduct>(options, info4);
                properties[4].IsRequired = true;
                    properties[4].IsGetNullable = false;
                    properties[4].IsSetNullable = false;
                
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordHost>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Host,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Host = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Host",
                JsonPropertyName = "host",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("Host", InstanceMemberBindingFlags, binder: null, typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordHost), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordHost>(options, info5);
                properties[5].IsRequired = true;
                    properties[5].IsGetNullable = false;
                    properties[5].IsSetNullable = false;
                
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordOperator>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Operator,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Operator = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Operator",
                JsonPropertyName = "operator",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("Operator", InstanceMemberBindingFlags, binder: null, typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordOperator), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordOperator>(options, info6);
                properties[6].IsRequired = true;
                    properties[6].IsGetNullable = false;
                    properties[6].IsSetNullable = false;
                
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordJob>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Job,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Job = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Job",
                JsonPropertyName = "job",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("Job", InstanceMemberBindingFlags, binder: null, typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordJob), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordJob>(options, info7);
                properties[7].IsRequired = true;
                    properties[7].IsGetNullable = false;
                    properties[7].IsSetNullable = false;
                
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordMethod>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Method,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Method = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Method",
                JsonPropertyName = "method",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("Method", InstanceMemberBindingFlags, binder: null, typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordMethod), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordMethod>(options, info8);
                properties[8].IsRequired = true;
                    properties[8].IsGetNullable = false;
                    properties[8].IsSetNullable = false;
                
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordTarget>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Targets,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Targets = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Targets",
                JsonPropertyName = "targets",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("Targets", InstanceMemberBindingFlags, binder: null, typeof(global::System.Collections.Generic.List<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordTarget>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordTarget>>(options, info9);
                properties[9].IsRequired = true;
                    properties[9].IsGetNullable = false;
                    properties[9].IsSetNullable = false;
                
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordItems>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Items,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Items = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Items",
                JsonPropertyName = "items",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("Items", InstanceMemberBindingFlags, binder: null, typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordItems), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordItems>(options, info10);
                properties[10].IsRequired = true;
                    
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Anonymized,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Anonymized = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Anonymized",
                JsonPropertyName = "anonymized",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("Anonymized", InstanceMemberBindingFlags, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info11);
                properties[11].IsRequired = true;
                    
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordReset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord),
                Converter = null,
                Getter = static obj => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Reset,
                Setter = static (obj, value) => ((global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord)obj).Reset = value!,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reset",
                JsonPropertyName = "reset",
                AttributeProviderFactory = static () => typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.ErasureRecord).GetProperty("Reset", InstanceMemberBindingFlags, binder: null, typeof(global::MelsaRa.SafeErase.Function.Reporting.Records.RecordReset), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.SafeErase.Function.Reporting.Records.RecordReset>(options, info12);
            
            return properties;
        }
    }
}
