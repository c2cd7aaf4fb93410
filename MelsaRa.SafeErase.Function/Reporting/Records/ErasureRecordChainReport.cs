using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>One link of a chain.</summary>
	/// <param name="Sequence">The element's sequence.</param>
	/// <param name="PreviousHash">The hash of the previous element.</param>
	public sealed record ChainLink(long Sequence, string PreviousHash);

	/// <summary>
	/// One element of the chain: an erasure record, a deletion note, or another chained entry. Each element carries its own hash and the hash of the previous
	/// element.
	/// </summary>
	public sealed class ChainElement
	{
		/// <summary>The element's sequence.</summary>
		[JsonPropertyName("sequence")]
		public long Sequence { get; init; }

		/// <summary>What kind of element this is.</summary>
		[JsonPropertyName("kind")]
		public ChainElementKind Kind { get; init; }

		/// <summary>The element's identity; for erasure records the record ID.</summary>
		[JsonPropertyName("id")]
		public Guid Id { get; init; }

		/// <summary>The hash of the element.</summary>
		[JsonPropertyName("hash")]
		public string Hash { get; init; } = string.Empty;

		/// <summary>The hash of the previous element.</summary>
		[JsonPropertyName("previousHash")]
		public string? PreviousHash { get; init; }

		/// <summary>Whether the element's signature verified.</summary>
		[JsonPropertyName("signatureValid")]
		public bool SignatureValid { get; init; }

		/// <summary>The erasure record a deletion note says was removed.</summary>
		[JsonPropertyName("deletedRecordId")]
		public Guid? DeletedRecordId { get; init; }

		/// <summary>The removed erasure record's position.</summary>
		[JsonPropertyName("deletedSequence")]
		public long? DeletedSequence { get; init; }

		/// <summary>The hash of the removed erasure record.</summary>
		[JsonPropertyName("deletedHash")]
		public string? DeletedHash { get; init; }

		// The element's file location; never serialized.
		[JsonIgnore]
		public string? Path { get; init; }
	}

	/// <summary>
	/// A tamper-evident chain of events on a computer: its elements and the gaps in their sequence numbers.
	/// </summary>
	public sealed class ErasureRecordChainReport
	{
		/// <summary>
		/// Parses a chain report document; empty input, malformed bytes or unknown enum values yield <c>null</c>.
		/// </summary>
		/// <param name="json">The JSON of the report.</param>
		/// <returns>The report, or <c>null</c> when the text does not parse as one.</returns>
		public static ErasureRecordChainReport? FromJson(string json)
		{
			if (string.IsNullOrEmpty(json))
			{
				return null;
			}

			try
			{
				return JsonSerializer.Deserialize<ErasureRecordChainReport>(json, Options);
			}
			catch (JsonException)
			{
				return null;
			}
		}

		/// <summary>The chain's last sequence number.</summary>
		[JsonPropertyName("lastSequence")]
		public long LastSequence { get; init; }

		/// <summary>The computer the chain lives on.</summary>
		[JsonPropertyName("computerName")]
		public string ComputerName { get; init; } = string.Empty;

		/// <summary>The elements of the chain.</summary>
		[JsonPropertyName("elements")]
		public List<ChainElement> Elements { get; init; } = new List<ChainElement>();

		/// <summary>The gap sequences.</summary>
		[JsonPropertyName("gaps")]
		public List<long> Gaps { get; init; } = new List<long>();

		/// <summary>Whether any gap was recorded.</summary>
		public bool HasGaps
		{
			get { return Gaps.Count > 0; }
		}

		/// <summary>
		/// The record's state in the chain. A record without a sequence or from another computer is not in the chain. A record found in the chain is
		/// changed when its hash or sequence differs, next to a gap when a gap sits at its sequence or just before it, and intact otherwise. A record named by
		/// a deletion note is deleted, or changed when the noted hash differs; any other record counts as a gap.
		/// </summary>
		/// <param name="record">The record.</param>
		/// <param name="contentHash">The hash of the record's content.</param>
		/// <returns>The state.</returns>
		public ChainState StateOf(ErasureRecord record, string contentHash)
		{
			ArgumentNullException.ThrowIfNull(record);

			if (record.Sequence is not { } sequence || !string.Equals(record.Host.ComputerName, ComputerName, StringComparison.OrdinalIgnoreCase))
			{
				return ChainState.NotInChain;
			}

			ChainElement? own = Elements.FirstOrDefault(e => e.Kind == ChainElementKind.Record && e.Id == record.RecordId);

			if (own != null)
			{
				return !string.Equals(own.Hash, contentHash, StringComparison.Ordinal) || own.Sequence != sequence ? ChainState.Changed
					: Gaps.Contains(sequence) || Gaps.Contains(sequence - 1) ? ChainState.Gap
					: ChainState.Intact;
			}

			ChainElement? deletion = Elements.FirstOrDefault(e => e.Kind == ChainElementKind.DeletionNote && e.DeletedRecordId == record.RecordId);

			return deletion != null ? !string.Equals(deletion.DeletedHash, contentHash, StringComparison.Ordinal) ? ChainState.Changed : ChainState.Deleted : ChainState.Gap;
		}

		// Serializes the report as JSON.
		public string ToJson()
		{
			return JsonSerializer.Serialize(this, Options);
		}

		private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
		{
			Converters = { new JsonStringEnumConverter(null, false) }
		};
	}
}
