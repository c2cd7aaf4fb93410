using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// How the drives were erased: the method with its passes in order, the technique, and, where the selected method was overridden, the selected method and
	/// the reason. The method names are stable IDs.
	/// </summary>
	public sealed class RecordMethod
	{
		/// <summary>The stable method ID of the method that was used.</summary>
		[JsonPropertyName("id")]
		[JsonRequired]
		public string Id { get; set; } = string.Empty;

		/// <summary>The stable ID of the selected method when it differs from the method used; <c>null</c> otherwise.</summary>
		[JsonPropertyName("selectedId")]
		[JsonRequired]
		public string? SelectedId { get; set; }

		/// <summary>The reason for the override; <c>null</c> when the method was not overridden.</summary>
		[JsonPropertyName("overrideReason")]
		[JsonRequired]
		public RecordOverrideReason? OverrideReason { get; set; }

		/// <summary>The NIST method this method is mapped to.</summary>
		[JsonPropertyName("nistMethod")]
		[JsonRequired]
		public NistMethod NistMethod { get; set; }

		/// <summary>The technique.</summary>
		[JsonPropertyName("technique")]
		[JsonRequired]
		public RecordTechnique Technique { get; set; }

		/// <summary>The passes in order.</summary>
		[JsonPropertyName("passes")]
		[JsonRequired]
		public List<RecordPass> Passes { get; set; } = new List<RecordPass>();
	}
}
