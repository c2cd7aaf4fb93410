using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// Writes an erasure record's nullable date-times through
/// <see cref="UtcDateTimeJsonConverter"/>, and a <b>missing</b> value as
/// JSON null. Reads what it writes.
/// </summary>
internal sealed class NullableUtcDateTimeJsonConverter : JsonConverter<DateTime?>
{
    private static readonly UtcDateTimeJsonConverter Inner = new();

    /// <summary>
    /// Without this the serializer deals with JSON null itself and neither method below ever sees
    /// it, so both null branches would be dead.
    /// </summary>
    public override bool HandleNull => true;

    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only a null token maps to null; every other token is left to the inner converter.
        return reader.TokenType == JsonTokenType.Null
            ? null
            : (DateTime)Inner.Read(ref reader, typeof(DateTime), options)!;
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value.HasValue)
        {
            Inner.Write(writer, value.Value, options);
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}
