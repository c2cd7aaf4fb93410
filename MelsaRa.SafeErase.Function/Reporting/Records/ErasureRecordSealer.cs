using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Reporting.Xml;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// The bytes an erasure record is stored as; the resulting format is whatever
/// the sealer returns - the unchanged record in JSON today.
/// </summary>
public sealed record ErasureRecordSeal(byte[] Content, string FileExtension, string Error = null,
    string TimestampError = null);

/// <summary>
/// Sealing a record into what this product stores: the canonical serialisation
/// is handed to the sealer together with the record's unsigned form, so a record read back can be
/// checked against its own bytes.
/// </summary>
public static class ErasureRecordSealing
{
    /// <summary>Seals an erasure record - the unchanged JSON file in this product.</summary>
    public static ErasureRecordSeal Seal(this IErasureRecordSealer sealer, ErasureRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return sealer.Seal(ErasureRecordSerializer.SerializeCanonical(record),
            () => System.Text.Encoding.UTF8.GetBytes(ErasureRecordSerializer.Serialize(record, true)));
    }

    /// <summary>Seals a delete note - the unchanged JSON file in this product.</summary>
    public static ErasureRecordSeal Seal(this IErasureRecordSealer sealer, ErasureRecordDeletionNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        return sealer.Seal(ErasureRecordSerializer.SerializeCanonical(note),
            () => System.Text.Encoding.UTF8.GetBytes(ErasureRecordSerializer.Serialize(note)));
    }
}

/// <summary>Stores erasure records and delete notes as the JSON they are serialized as.</summary>
public sealed class JsonErasureRecordSealer : IErasureRecordSealer
{
    /// <summary>The file extension of the stored JSON.</summary>
    public const string FileExtension = ".json";
    public ErasureRecordSeal Seal(byte[] canonicalContent, Func<byte[]> unsignedForm) => new(unsignedForm(), FileExtension);
}
