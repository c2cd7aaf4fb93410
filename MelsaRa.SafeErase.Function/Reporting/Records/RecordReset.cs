using System;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// The reset block of an erasure record. Absent when no reset ran.
	/// </summary>
	/// <remarks>
	/// Optional fields are <c>null</c> where inapplicable, never omitted.
	/// </remarks>
	public sealed class RecordReset
	{
		/// <summary>The reset technique.</summary>
		[JsonPropertyName("method")]
		[JsonRequired]
		public string Method { get; set; } = string.Empty;

		/// <summary>What the reset achieves on this drive, in plain terms.</summary>
		[JsonPropertyName("note")]
		[JsonRequired]
		public string Note { get; set; } = string.Empty;

		/// <summary>The state before the reset, or <c>null</c> when not reported.</summary>
		[JsonPropertyName("windowsBefore")]
		[JsonRequired]
		public string? WindowsBefore { get; set; }

		/// <summary>When the reset was prepared.</summary>
		[JsonPropertyName("preparedUtc")]
		[JsonRequired]
		public DateTime PreparedUtc { get; set; }

		/// <summary>The trim the preparation ran.</summary>
		[JsonPropertyName("trim")]
		[JsonRequired]
		public string? Trim { get; set; }

		/// <summary>Who authorized the reset.</summary>
		[JsonPropertyName("authorization")]
		[JsonRequired]
		public string? Authorization { get; set; }
	}
}
