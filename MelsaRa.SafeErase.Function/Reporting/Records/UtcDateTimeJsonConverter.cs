/*
 * Reads and writes DateTime values as UTC JSON strings. Reading accepts only times that carry "Z"
 * or an offset, and converts them to UTC. Writing first normalizes the kind through ToUtc, then
 * emits whole seconds with a trailing "Z", so any fractional seconds are dropped on output.
 */
namespace MelsaRa.SafeErase.Function.Reporting.Records;

internal sealed class UtcDateTimeJsonConverter : System.Text.Json.Serialization.JsonConverter<System.DateTime>
{
    internal const string Format = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>Accepts <see cref="Format"/> and ISO 8601 times with a fraction or a UTC offset; every value read is converted to UTC.</summary>
    private static readonly string[] ReadFormats = ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"];

    public override System.DateTime Read(ref System.Text.Json.Utf8JsonReader reader, System.Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        var text = reader.GetString();
        // With the K specifier, a time with no "Z" or offset parses as Unspecified; rejecting it
        // keeps it unclear-whether-local times out of records.
        if (text is null
            || !System.DateTime.TryParseExact(
                text,
                ReadFormats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var value)
            || value.Kind is System.DateTimeKind.Unspecified)
        {
            throw new System.Text.Json.JsonException($"\"{text}\" is not an ISO 8601 time with \"Z\" or a UTC offset.");
        }

        // A time with an offset parses as Local kind, so this converts it back to UTC:
        // 12:00:00+02:00 becomes 10:00:00 UTC.
        return value.ToUniversalTime();
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, System.DateTime value, System.Text.Json.JsonSerializerOptions options)
        => writer.WriteStringValue(ToUtc(value).ToString(Format, System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Unspecified is relabelled as UTC without shifting the clock time, while Local is converted.
    /// </summary>
    internal static System.DateTime ToUtc(System.DateTime value) => value.Kind switch
    {
        System.DateTimeKind.Unspecified => System.DateTime.SpecifyKind(value, System.DateTimeKind.Utc),
        System.DateTimeKind.Local => value.ToUniversalTime(),
        _ => value
    };
}
