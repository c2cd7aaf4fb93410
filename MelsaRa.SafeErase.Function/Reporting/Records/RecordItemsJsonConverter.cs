/*
 * Converts RecordItems to and from JSON, either as a plain array of entries or as a summary
 * object. Read chooses by the first token: an array goes through the serializer and is rejected if
 * it is null or holds a null entry, while an object is walked one property at a time. Write
 * chooses the form by whether Entries is set, and in the summary form it always emits all three
 * fields, so its output passes Read's checks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// Reads a record <c>item</c> array as a list, or as RecordItems's own
/// summary form <c>{"count":n,"hash":…,"attachment":…}</c>, and writes it
/// back in the form it holds.
/// </summary>
/// <remarks>
/// The summary reader takes its fields in any order and then insists on the
/// three names, once each, so a missing or repeated field does not go
/// unnoticed.
/// </remarks>
internal sealed class RecordItemsJsonConverter : JsonConverter<RecordItems>
{
    private const string CountName = "count";
    private const string HashName = "hash";
    private const string AttachmentName = "attachment";

    public override RecordItems Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            var entries = JsonSerializer.Deserialize<List<RecordItem>>(ref reader, ErasureRecordSerializer.Info<List<RecordItem>>(options))
                ?? throw new JsonException("items is not a list.");
            return entries.Contains(null) ? throw new JsonException("items contains null.") : RecordItems.FromList(entries);
        }

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("items is neither a list nor a summary object.");
        }

        long? count = null;
        string? hash = null, attachment = null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Each pass starts on a property name; the loop ends at the object's closing brace or when
        // the reader runs out of data.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var name = reader.GetString();
            // Moves from the property name to its value, so the switch below reads the value
            // token.
            reader.Read();
            if (!seen.Add(name!))
            {
                throw new JsonException($"items.{name} appears twice.");
            }

            switch (name)
            {
                case CountName:
                    // GetInt64 throws if the value is not an integer that fits in a long,
                    // including when it is null.
                    count = reader.GetInt64();
                    break;
                case HashName:
                    hash = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
                    break;
                case AttachmentName:
                    attachment = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
                    break;
                default:
                    // Skip moves past a nested object or array. The unknown name is still in seen,
                    // so the check after the loop rejects the summary anyway.
                    reader.Skip();
                    break;
            }
        }

        // seen must hold exactly the three names: a missing field or an extra unknown one fails
        // here. Example: {"count":2,"hash":null,"attachment":"a"} passes, but adding "x":1 throws.
        if (!seen.SetEquals([CountName, HashName, AttachmentName]) || count is null or < 0)
        {
            throw new JsonException("The items summary needs count (>= 0), hash and attachment.");
        }
        return RecordItems.Summary(count.Value, attachment, hash);
    }

    public override void Write(Utf8JsonWriter writer, RecordItems value, JsonSerializerOptions options)
    {
        if (value.Entries is not null)
        {
            JsonSerializer.Serialize(writer, value.Entries, ErasureRecordSerializer.Info<List<RecordItem>>(options));
            return;
        }

        writer.WriteStartObject();
        // A summary whose Count is null is written as 0, so it reads back as a count of zero.
        writer.WriteNumber(CountName, value.Count.GetValueOrDefault());
        if (value.Hash is not null)
        {
            writer.WriteString(HashName, value.Hash);
        }
        else
        {
            writer.WriteNull(HashName);
        }

        if (value.Attachment is not null)
        {
            writer.WriteString(AttachmentName, value.Attachment);
        }
        else
        {
            writer.WriteNull(AttachmentName);
        }
        writer.WriteEndObject();
    }
}
