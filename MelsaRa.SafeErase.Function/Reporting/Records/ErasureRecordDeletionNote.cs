using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// A note recording that an erasure record was deleted.
/// An erasure record can be deleted, never edited: when the person holding the
/// record is required to remove it, the record is deleted, the deletion note is
/// added in its place, and a note that records can only be added keeps the chain
/// of links holding - the record was there, it is no longer, and anyone can
/// still check that it was valid.
///
/// The note shares only the record's number, link hash and chain number; the
/// deletion note has its own new number when it is itself added to the chain.
/// </summary>
public sealed class ErasureRecordDeletionNote
{
    /// <summary>The address of the schema the note conforms to.</summary>
    public const string SchemaId = "https://schemas.vendor.example/safeerase/erasure-record-deletion/1.0";

    /// <summary>The address of the schema the note conforms to.</summary>
    [JsonPropertyName("schema")]
    [JsonRequired]
    public string Schema { get; set; } = SchemaId;

    /// <summary>The identifier of the note itself.</summary>
    [JsonPropertyName("noteId")]
    [JsonRequired]
    public Guid NoteId { get; set; }

    /// <summary>The note's own number in the chain.</summary>
    [JsonPropertyName("sequence")]
    [JsonRequired]
    public long Sequence { get; set; }

    /// <summary>The hash linking to the record before this one, or empty.</summary>
    [JsonPropertyName("previousRecordHash")]
    [JsonRequired]
    public string PreviousRecordHash { get; set; }

    /// <summary>The identifier of the record that is deleted.</summary>
    [JsonPropertyName("deletedRecordId")]
    [JsonRequired]
    public Guid DeletedRecordId { get; set; }

    /// <summary>The chain number the deleted record had.</summary>
    [JsonPropertyName("deletedSequence")]
    [JsonRequired]
    public long DeletedSequence { get; set; }

    /// <summary>The hash of the deleted record itself (its unsigned form).</summary>
    [JsonPropertyName("deletedRecordHash")]
    [JsonRequired]
    public string DeletedRecordHash { get; set; } = string.Empty;

    /// <summary>When the record was deleted, UTC.</summary>
    [JsonPropertyName("deletedUtc")]
    [JsonRequired]
    public DateTime DeletedUtc { get; set; }

    /// <summary>Who deleted the record.</summary>
    [JsonPropertyName("account")]
    [JsonRequired]
    public string Account { get; set; }

    /// <summary>The product that deleted it.</summary>
    [JsonPropertyName("product")]
    [JsonRequired]
    public RecordProduct Product { get; set; } = new();

    /// <summary>The computer the record was deleted on.</summary>
    [JsonPropertyName("host")]
    [JsonRequired]
    public RecordHost Host { get; set; } = new();
}
