using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// Canonical JSON (RFC 8785 style) of a compact serialization: object members sorted by their names in UTF-16 code unit order, no
	/// insignificant whitespace, strings with the fewest escapes. Content hashes and signatures cover these bytes.
	/// </summary>
	public static class JsonCanonicalizer
	{
		/// <summary>Returns the canonical form of a UTF-8 JSON document.</summary>
		/// <param name="utf8Json">The document.</param>
		/// <returns>The canonical UTF-8 bytes.</returns>
		public static byte[] Canonicalize(byte[] utf8Json)
		{
			ArgumentNullException.ThrowIfNull(utf8Json);

			using JsonDocument document = JsonDocument.Parse(utf8Json);
			using var stream = new MemoryStream();
			using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
			{
				Write(writer, document.RootElement);
			}

			return stream.ToArray();
		}

		private static void Write(Utf8JsonWriter writer, JsonElement element)
		{
			switch (element.ValueKind)
			{
				case JsonValueKind.Object:
					writer.WriteStartObject();
					foreach (JsonProperty property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
					{
						writer.WritePropertyName(property.Name);
						Write(writer, property.Value);
					}
					writer.WriteEndObject();
					break;
				case JsonValueKind.Array:
					writer.WriteStartArray();
					foreach (JsonElement item in element.EnumerateArray())
					{
						Write(writer, item);
					}
					writer.WriteEndArray();
					break;
				case JsonValueKind.String:
					writer.WriteStringValue(element.GetString());
					break;
				case JsonValueKind.Number:
					// Integers stay as written; other numbers in their shortest round-trip form.
					if (element.TryGetInt64(out long integer))
					{
						writer.WriteNumberValue(integer);
					}
					else
					{
						writer.WriteNumberValue(element.GetDouble());
					}
					break;
				case JsonValueKind.True:
					writer.WriteBooleanValue(true);
					break;
				case JsonValueKind.False:
					writer.WriteBooleanValue(false);
					break;
				default:
					writer.WriteNullValue();
					break;
			}
		}
	}
}
