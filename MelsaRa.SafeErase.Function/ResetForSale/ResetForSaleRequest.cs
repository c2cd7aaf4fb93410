using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// What the screen hands over, carried as JSON. Target logging needs a
/// place — a stick or a share.
/// </summary>
public sealed class ResetForSaleRequest
{
	public string? VolumePath { get; set; }

	public string? SharePath { get; set; }

	public string? ShareUser { get; set; }

	public string? SharePassword { get; set; }

	public bool KeepFiles { get; set; }

	/// <summary>
	/// Either path alone is enough; whitespace-only counts as absent. Share credentials play no
	/// part in this test.
	/// </summary>
	[JsonIgnore] public bool HasTarget =>
		string.IsNullOrWhiteSpace( VolumePath ) is false ||
		string.IsNullOrWhiteSpace( SharePath ) is false;

	public string ToJson()
	{
		return JsonSerializer.Serialize( this, ResetForSaleJson.Options );
	}

	public static ResetForSaleRequest? FromJson( string? json )
	{
		// Null or empty text gives null; malformed JSON throws.
		return string.IsNullOrEmpty( json )
			? null
			: JsonSerializer.Deserialize<ResetForSaleRequest>( json,
				ResetForSaleJson.Options );
	}
}
