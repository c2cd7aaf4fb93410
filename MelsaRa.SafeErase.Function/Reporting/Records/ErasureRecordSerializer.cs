using System.Buffers.Text;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks.Sources;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// Serializes erasure records and deletion notes through the source-generated
/// <see cref="ErasureRecordJsonContext"/> rather than reflection.
/// </summary>
public static class ErasureRecordSerializer
{
    /// <summary>The embedded JSON schema of the record.</summary>
    public const string SchemaResourceName = "MelsaRa.SafeErase.Function.Reporting.Records.erasure-record-1.0.schema.json";
    /// <summary>
    /// Built once and shared, since options lock on first use and cache their metadata. Compact
    /// also reads records and feeds the hash, so any setting changed in CreateOptions changes every
    /// computed hash.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = CreateOptions(writeIndented: true);
    private static readonly JsonSerializerOptions Compact = CreateOptions(writeIndented: false);

    private static JsonSerializerOptions CreateOptions(bool writeIndented) => new()
    {
        WriteIndented = writeIndented,

        // Nulls are written rather than left out; a null where the type allows none is rejected.
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        RespectNullableAnnotations = true,

        // The default escaper writes many characters as \u escapes - valid JSON, but no longer
        // the same characters.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,

        // Statically generated rather than reflection-based, so a trimmed publish still has the
        // metadata the serializer needs.
        TypeInfoResolver = ErasureRecordJsonContext.Default,

        Converters =
        {
            EnumNames<RecordEnvironment>(),
            EnumNames<RecordJobType>(),
            EnumNames<RecordStatus>(),
            EnumNames<RecordClassification>(),
            EnumNames<NistMethod>(),
            EnumNames<RecordTechnique>(),
            EnumNames<RecordPassPattern>(),
            EnumNames<RecordOverrideReason>(),
            EnumNames<RecordTargetKind>(),
            EnumNames<RecordMediaType>(),
            EnumNames<RecordTargetResult>(),
            EnumNames<VerificationMethod>(),
            EnumNames<VerificationResult>(),
            EnumNames<RecordDisposition>(),
            new UtcDateTimeJsonConverter(),
            new NullableUtcDateTimeJsonConverter()
        }
    };

    /// <summary>
    /// The type information for <typeparamref name="T"/> from the options' resolver.
    /// </summary>
    internal static JsonTypeInfo<T> Info<T>(JsonSerializerOptions options)
        => (JsonTypeInfo<T>)options.GetTypeInfo(typeof(T));

    /// <summary>Enum members by name; integers are not accepted.</summary>
    private static JsonStringEnumConverter<T> EnumNames<T>() where T : struct, Enum
        => new(namingPolicy: null, allowIntegerValues: false);

    // ---------------------------------------------------------------- the record

    public static string Serialize(ErasureRecord record, bool indented = true)
        => JsonSerializer.Serialize(record, Info<ErasureRecord>(indented ? Indented : Compact));

    /// <summary>
    /// The exact bytes the content hash is computed over - the compact serialization, canonicalized.
    /// </summary>
    public static byte[] SerializeCanonical(ErasureRecord record)
        => JsonCanonicalizer.Canonicalize(JsonSerializer.SerializeToUtf8Bytes(record, Info<ErasureRecord>(Compact)));

    /// <summary>"sha256:" followed by 64 lowercase hex digits.</summary>
    public static string ComputeHash(ErasureRecord record)
        => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(SerializeCanonical(record)));

    /// <summary>
    /// A JSON null literal deserializes to null instead of throwing, hence the explicit throw;
    /// every record read then passes Validate.
    /// </summary>
    public static ErasureRecord Deserialize(string json)
        => Validate(JsonSerializer.Deserialize<ErasureRecord>(json, Info<ErasureRecord>(Compact))
            ?? throw new JsonException("The erasure record is null."));

    /// <summary>
    /// Keep in step with the string overload; both read with Compact and validate the same way.
    /// </summary>
    public static ErasureRecord Deserialize(ReadOnlySpan<byte> utf8Json)
        => Validate(JsonSerializer.Deserialize<ErasureRecord>(utf8Json, Info<ErasureRecord>(Compact))
            ?? throw new JsonException("The erasure record is null."));

    /// <summary>Writes the record as indented JSON.</summary>
    public static void WriteToFile(ErasureRecord record, string path)
        => File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(record, Info<ErasureRecord>(Indented)));

    /// <summary>The schema text from the embedded resource <see cref="SchemaResourceName"/>.</summary>
    public static string ReadSchema()
    {
        // GetManifestResourceStream returns null when the name does not match exactly, for example
        // after the schema file or the namespace is moved.
        using var stream = typeof(ErasureRecordSerializer).Assembly.GetManifestResourceStream(SchemaResourceName)
                           ?? throw new InvalidOperationException($"Resource {SchemaResourceName} is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    // ---------------------------------------------------------------- the envelope hash

    /// <summary>
    /// The content hash over the exact bytes given; the caller passes the already-canonicalized
    /// bytes (<see cref="SerializeCanonical"/>).
    /// </summary>
    public static string ComputeHash(ReadOnlySpan<byte> canonicalContent)
        => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(canonicalContent));

    // ---------------------------------------------------------------- the tombstone

    /// <summary>The bytes the deletion note's content hash covers - canonicalized the same way as the record's (<see cref="SerializeCanonical"/>).</summary>
    public static byte[] SerializeCanonical(ErasureRecordDeletionNote note)
        => JsonCanonicalizer.Canonicalize(JsonSerializer.SerializeToUtf8Bytes(note, Info<ErasureRecordDeletionNote>(Compact)));

    /// <summary>Indented, for reading; <see cref="SerializeCanonical"/> is the separate hash input.</summary>
    public static string Serialize(ErasureRecordDeletionNote note)
        => JsonSerializer.Serialize(note, Info<ErasureRecordDeletionNote>(Indented));

    public static ErasureRecordDeletionNote DeserializeDeletionNote(ReadOnlySpan<byte> utf8Json)
    {
        var note = JsonSerializer.Deserialize<ErasureRecordDeletionNote>(utf8Json, Info<ErasureRecordDeletionNote>(Compact))
                   ?? throw new JsonException("The deletion note is null.");

        // Ordinal: a schema URI differing only in case or by one character is unsupported.
        if (!string.Equals(note.Schema, ErasureProtocol.DeletionNoteSchemaUri, StringComparison.Ordinal))
        {
            throw new JsonException($"Unsupported deletion note schema \"{note.Schema}\".");
        }

        // && binds before ||: the deleted record's hash is always checked, the previous hash only
        // when present.
        if (!IsHash(note.DeletedRecordHash) || note.PreviousRecordHash is not null && !IsHash(note.PreviousRecordHash))
        {
            throw new JsonException("A hash of the deletion note is not \"sha256:\" followed by 64 hex digits.");
        }

        return note;
    }

    // ---------------------------------------------------------- the schema id

    /// <summary>
    /// Reads the string value of the top-level <c>"schema"</c> member; <see langword="null"/> when
    /// the input is not an object or has no such member.
    /// </summary>
    public static string? ReadSchemaId(ReadOnlySpan<byte> utf8Json)
    {
        // Invalid JSON throws from the reader rather than returning null.
        var reader = new Utf8JsonReader(utf8Json);
        if (!reader.Read() || reader.TokenType is not JsonTokenType.StartObject)
        {
            return null;
        }

        while (reader.Read())
        {
            if (reader.TokenType is not JsonTokenType.PropertyName)
            {
                // After StartObject each top-level token is either a property name or the closing
                // EndObject, which ends up here.
                return null;
            }

            // Compare before the next Read moves off the name; ValueTextEquals compares unescaped
            // text, so an escaped "schema" also matches.
            var isSchema = reader.ValueTextEquals("schema");
            if (!reader.Read())
            {
                return null;
            }

            if (isSchema)
            {
                // The first top-level "schema" decides; a non-string value gives null and later
                // duplicates are never seen.
                return reader.TokenType is JsonTokenType.String ? reader.GetString() : null;
            }

            // Skips a nested object or array whole, so names inside it are never taken for the
            // top-level member.
            reader.Skip();
        }

        return null;
    }

    // ---------------------------------------------------------------- helpers

    private static ErasureRecord Validate(ErasureRecord record)
    {
        if (!string.Equals(record.Schema, ErasureProtocol.SchemaUri, StringComparison.Ordinal))
        {
            throw new JsonException($"Unsupported erasure record schema \"{record.Schema}\".");
        }

        // A null previous hash is allowed; a present one must be well formed.
        if (record.PreviousRecordHash is not null && !IsHash(record.PreviousRecordHash))
        {
            throw new JsonException("previousRecordHash is not \"sha256:\" followed by 64 hex digits.");
        }

        // Only a summary's hash is checked, and only when present.
        if (record.Items is { IsSummary: true, Hash: { } hash } && !IsHash(hash))
        {
            throw new JsonException("items.hash is not \"sha256:\" followed by 64 hex digits.");
        }

        return record;
    }

    /// <summary>"sha256:" followed by 64 lowercase hex digits.</summary>
    private static bool IsHash(string value)
    {
        // 7 prefix characters + 64 digits = 71; the prefix is case-sensitive, so "SHA256:" fails.
        if (!value.StartsWith("sha256:", StringComparison.Ordinal)
            || value.Length != "sha256:".Length + 64)
        {
            return false;
        }

        foreach (var digit in value.AsSpan("sha256:".Length))
        {
            // Uppercase A-F fail, matching the lowercase hex ComputeHash writes.
            if (!char.IsAsciiHexDigitLower(digit) && !char.IsAsciiDigit(digit))
            {
                return false;
            }
        }

        return true;
    }
}
