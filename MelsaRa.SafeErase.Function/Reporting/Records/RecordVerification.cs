using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// How a target was verified and how the verification went.
	/// </summary>
	public sealed class RecordVerification
	{
		/// <summary>The verification method used for this target.</summary>
		[JsonPropertyName("method")]
		[JsonRequired]
		public VerificationMethod Method { get; set; }

		/// <summary>The verification result.</summary>
		[JsonPropertyName("result")]
		[JsonRequired]
		public VerificationResult Result { get; set; }

		/// <summary>An optional note; omitted when unset.</summary>
		[JsonPropertyName("note")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? Note { get; set; }
	}
}
