using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// The product that produced a record: its name, version, build and edition.
	/// </summary>
	public sealed class RecordProduct
	{
		/// <summary>The product name.</summary>
		[JsonPropertyName("name")]
		[JsonRequired]
		public string Name { get; set; } = string.Empty;

		/// <summary>The product version.</summary>
		[JsonPropertyName("version")]
		[JsonRequired]
		public string Version { get; set; } = string.Empty;

		/// <summary>The build number, where the version carries one.</summary>
		[JsonPropertyName("build")]
		[JsonRequired]
		public string? Build { get; set; }

		/// <summary>The edition.</summary>
		[JsonPropertyName("edition")]
		[JsonRequired]
		public string Edition { get; set; } = string.Empty;
	}

	/// <summary>
	/// The person who performed the erasure; every field is <c>null</c> where not given or anonymized.
	/// </summary>
	public sealed class RecordOperator
	{
		/// <summary>The Windows account the erasure ran under.</summary>
		[JsonPropertyName("account")]
		[JsonRequired]
		public string? Account { get; set; }

		/// <summary>The operator's name.</summary>
		[JsonPropertyName("name")]
		[JsonRequired]
		public string? Name { get; set; }

		/// <summary>The operator's title.</summary>
		[JsonPropertyName("title")]
		[JsonRequired]
		public string? Title { get; set; }

		/// <summary>The operator's organization.</summary>
		[JsonPropertyName("organization")]
		[JsonRequired]
		public string? Organization { get; set; }

		/// <summary>Where the erasure took place.</summary>
		[JsonPropertyName("location")]
		[JsonRequired]
		public string? Location { get; set; }

		/// <summary>How to reach the operator.</summary>
		[JsonPropertyName("contact")]
		[JsonRequired]
		public string? Contact { get; set; }
	}

	/// <summary>One overwrite pass: a fixed pattern with its value in hex, or random data.</summary>
	public sealed class RecordPass
	{
		/// <summary>What the pass writes.</summary>
		[JsonPropertyName("pattern")]
		[JsonRequired]
		public RecordPassPattern Pattern { get; set; }

		/// <summary>The fill byte or pattern in hex; none for random data.</summary>
		[JsonPropertyName("value")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? Value { get; set; }
	}

	/// <summary>An error recorded for a target.</summary>
	public sealed class RecordError
	{
		/// <summary>The error code, e.g. "0x00000005"; <c>null</c> when there is none.</summary>
		[JsonPropertyName("code")]
		public string? Code { get; set; }

		/// <summary>The error message.</summary>
		[JsonPropertyName("message")]
		public string Message { get; set; } = string.Empty;
	}

	/// <summary>One erased item of the inventory.</summary>
	public sealed class RecordItem
	{
		/// <summary>The task the item was erased by.</summary>
		[JsonPropertyName("task")]
		public string? Task { get; set; }

		/// <summary>The item's name or path.</summary>
		[JsonPropertyName("name")]
		public string Name { get; set; } = string.Empty;

		/// <summary>The item's size in bytes, where known.</summary>
		[JsonPropertyName("sizeBytes")]
		public long? SizeBytes { get; set; }

		/// <summary>When the item was erased, UTC.</summary>
		[JsonPropertyName("timeUtc")]
		public DateTime? TimeUtc { get; set; }

		/// <summary>A message about the item.</summary>
		[JsonPropertyName("message")]
		public string? Message { get; set; }
	}

	/// <summary>The schema addresses of the documents of the erasure record protocol.</summary>
	public static class ErasureProtocol
	{
		/// <summary>The schema of an erasure record.</summary>
		public const string SchemaUri = ErasureRecord.SchemaId;

		/// <summary>The schema of a deletion note.</summary>
		public const string DeletionNoteSchemaUri = ErasureRecordDeletionNote.SchemaId;
	}
}
