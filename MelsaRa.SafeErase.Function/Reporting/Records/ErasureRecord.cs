using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// One erasure as the machine-readable record in the workstation's tamper-evident chain, serialized as JSON.
	/// </summary>
	/// <remarks>
	/// Required fields are always present in the document, with value <c>null</c> where inapplicable. Only the reset block is omitted when unset.
	/// </remarks>
	public sealed class ErasureRecord
	{
		/// <summary>
		/// The schema identification, as it stands on every erasure record.
		/// </summary>
		public const string SchemaId = "https://schemas.example/safeerase/erasure-record/1.0";

		/// <summary>The largest number of items carried inline in a record.</summary>
		public const int MaxInlineItems = 100000;

		/// <summary>
		/// The schema this document validates against.
		/// </summary>
		[JsonPropertyName("schema")]
		[JsonRequired]
		public string Schema { get; set; } = SchemaId;

		/// <summary>The record's identity.</summary>
		[JsonPropertyName("recordId")]
		[JsonRequired]
		public Guid RecordId { get; set; }

		/// <summary>The position of this record in the chain on its computer.</summary>
		[JsonPropertyName("sequence")]
		[JsonRequired]
		public long? Sequence { get; set; }

		/// <summary>
		/// SHA-256 of the previous chain element.
		/// </summary>
		[JsonPropertyName("previousRecordHash")]
		[JsonRequired]
		public string? PreviousRecordHash { get; set; }

		/// <summary>The producing product.</summary>
		[JsonPropertyName("product")]
		[JsonRequired]
		public RecordProduct Product { get; set; } = new RecordProduct();

		/// <summary>The computer the erasure ran on.</summary>
		[JsonPropertyName("host")]
		[JsonRequired]
		public RecordHost Host { get; set; } = new RecordHost();

		/// <summary>The person who performed the erasure.</summary>
		[JsonPropertyName("operator")]
		[JsonRequired]
		public RecordOperator Operator { get; set; } = new RecordOperator();

		/// <summary>When and how the erasure ran.</summary>
		[JsonPropertyName("job")]
		[JsonRequired]
		public RecordJob Job { get; set; } = new RecordJob();

		/// <summary>The method that was used.</summary>
		[JsonPropertyName("method")]
		[JsonRequired]
		public RecordMethod Method { get; set; } = new RecordMethod();

		/// <summary>
		/// The erased targets.
		/// </summary>
		[JsonPropertyName("targets")]
		[JsonRequired]
		public List<RecordTarget> Targets { get; set; } = new List<RecordTarget>();

		/// <summary>The item inventory — inline up to <see cref="MaxInlineItems"/> items, otherwise summarized.</summary>
		[JsonPropertyName("items")]
		[JsonRequired]
		public RecordItems? Items { get; set; }

		/// <summary>
		/// Whether the record was anonymized.
		/// </summary>
		[JsonPropertyName("anonymized")]
		[JsonRequired]
		public bool Anonymized { get; set; }

		/// <summary>
		/// The reset block; omitted when no reset ran.
		/// </summary>
		[JsonPropertyName("reset")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public RecordReset? Reset { get; set; }
	}
}
