using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// One readiness question and its answer.
/// </summary>
public sealed record ResetPrecondition( ResetPreconditionId Id, bool Met, string? Detail = null );

/// <summary>
/// Everything the screen needs to show one reset, with no doing involved.
/// </summary>
public sealed class ResetForSaleCheck
{
	public List<ResetPrecondition> Preconditions { get; set; } = [];

	public string? WindowsVolume { get; set; }

	public long WindowsVolumeFreeBytes { get; set; }

	public long WindowsVolumeSizeBytes { get; set; }

	public bool? IsSsd { get; set; }

	public bool? BitLockerOn { get; set; }

	public string? WindowsBefore { get; set; }

	public bool ManufacturerScript { get; set; }

	public string? JobId { get; set; }

	/// <summary>
	/// An empty list reads as not ready, so a check with no questions asked never allows a reset.
	/// Computed members are left out of the JSON.
	/// </summary>
	[JsonIgnore] public bool AllMet =>
		Preconditions.Count > 0 && Preconditions.All( p => p.Met );

	[JsonIgnore] public IEnumerable<ResetPrecondition> Unmet =>
		Preconditions.Where( p => p.Met is false );

	public string ToJson()
	{
		return JsonSerializer.Serialize( this, ResetForSaleJson.Options );
	}

	public static ResetForSaleCheck? FromJson( string? json )
	{
		// Null or empty text gives null; whitespace or malformed JSON still reaches the
		// deserializer and throws there.
		return string.IsNullOrEmpty( json )
			? null
			: JsonSerializer.Deserialize<ResetForSaleCheck>( json,
				ResetForSaleJson.Options );
	}
}

/// <summary>
/// The shared serializer for the reset payloads (camel case, enums as text).
/// </summary>
internal static class ResetForSaleJson
{
	/// <summary>
	/// Enums travel as member names, so renaming an enum member changes the wire format.
	/// </summary>
	public static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Converters = { new JsonStringEnumConverter() }
	};
}
