using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// The "items" of an erasure record: the complete list inline, or — above the inline limit — the count, hash and attachment that carries the complete list.
	/// </summary>
	[JsonConverter(typeof(RecordItemsJsonConverter))]
	public sealed class RecordItems
	{
		/// <summary>The complete list, inline; <c>null</c> in the summarized form.</summary>
		public List<RecordItem>? Entries { get; set; }

		/// <summary>The item count in the summarized form.</summary>
		public long? Count { get; set; }

		/// <summary>The hash of the item list, when stated.</summary>
		public string? Hash { get; set; }

		/// <summary>The name of the attachment that carries the complete list.</summary>
		public string? Attachment { get; set; }

		/// <summary>Whether the items were recorded in their summarized form.</summary>
		[JsonIgnore]
		public bool IsSummary => Entries == null;

		/// <summary>Wraps an in-memory list, chosen by the caller against <see cref="ErasureRecord.MaxInlineItems"/>.</summary>
		/// <param name="entries">The items, serialized inline as one complete list.</param>
		/// <returns>The record items.</returns>
		public static RecordItems FromList(List<RecordItem> entries)
		{
			// The caller's list is stored by reference, so later changes to it show in the record.
			// An empty list still counts as the inline form, because IsSummary tests only for
			// null.
			return new RecordItems { Entries = entries };
		}

		/// <summary>Builds the summarized form for item lists above the inline limit.</summary>
		/// <param name="count">The item count.</param>
		/// <param name="attachment">The name of the attachment that carries the complete list.</param>
		/// <param name="hash">The hash of the item list, or <c>null</c> when not stated.</param>
		/// <returns>The record items in their summarized form.</returns>
		public static RecordItems Summary(long count, string attachment, string? hash = null)
		{
			// Entries stays null here, and that alone makes IsSummary true. Count is taken as
			// given, with no check against the inline limit or for zero or negative values.
			return new RecordItems
			{
				Count = count,
				Attachment = attachment,
				Hash = hash
			};
		}
	}
}
