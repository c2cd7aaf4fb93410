using System;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// When and how the erasure ran: its UTC time span, type, status and classification.
	/// </summary>
	public sealed class RecordJob
	{
		/// <summary>What kind of erasure ran.</summary>
		[JsonPropertyName("type")]
		[JsonRequired]
		public RecordJobType Type { get; set; }

		/// <summary>When the erasure was started, UTC.</summary>
		[JsonPropertyName("startedUtc")]
		[JsonRequired]
		public DateTime StartedUtc { get; set; }

		/// <summary>When the erasure ended, UTC; <c>null</c> while it is still active.</summary>
		[JsonPropertyName("endedUtc")]
		[JsonRequired]
		public DateTime? EndedUtc { get; set; }

		/// <summary>How the erasure ended.</summary>
		[JsonPropertyName("status")]
		[JsonRequired]
		public RecordStatus Status { get; set; }

		/// <summary>The erasure classification, or <c>null</c> when there is none.</summary>
		[JsonPropertyName("classification")]
		[JsonRequired]
		public RecordClassification? Classification { get; set; }
	}
}
