using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// One target as named in a <see cref="ErasureRecord"/>.
/// </summary>
/// <param name="SerialNumber">Clipped to 256 characters; an empty or white-space value is <see langword="null"/>.</param>
/// <param name="AssetTag">Clipped to 256 characters; <see langword="null"/> when absent.</param>
/// <param name="Disposition"><see langword="null"/> when not a defined value.</param>
public sealed record RecordDiskDetails(
    [property: JsonPropertyName("diskId")] int DiskId,
    [property: JsonPropertyName("serialNumber")] string SerialNumber,
    [property: JsonPropertyName("assetTag")] string AssetTag,
    [property: JsonPropertyName("disposition")] RecordDisposition? Disposition)
{
    /// <summary>
    /// Text is not allowed to carry a control character or an unbounded length into a record.
    /// </summary>
    internal RecordDiskDetails Normalize() => this with
    {
        SerialNumber = ErasureRecordText.Clean(SerialNumber),
        AssetTag = ErasureRecordText.Clean(AssetTag),
        Disposition = Disposition.HasValue && Enum.IsDefined(Disposition.Value) ? Disposition : null
    };

    /// <summary>
    /// Where a serial number is recorded, it has to agree as well as the disk number.
    /// </summary>
    public bool Matches(int diskId, string serialNumber)
        => DiskId == diskId
           && (string.IsNullOrWhiteSpace(SerialNumber)
               || string.Equals(SerialNumber.Trim(), serialNumber?.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The last line of a record: the job's status, the targets that were skipped, and the name of an
/// attached file.
/// </summary>
public sealed class ErasureRecordEnd
{
    [JsonPropertyName("status")]
    public RecordStatus Status { get; set; }

    /// <summary>The file name of the attachment; not kept when it could be a path.</summary>
    [JsonPropertyName("attachment")]
    public string AttachmentFileName { get; set; }

    /// <summary>
    /// The targets that were named for the job and could not be used.
    /// </summary>
    [JsonPropertyName("skipped")]
    public List<RecordSkippedTarget> Skipped { get; set; } = [];

    /// <summary>The most skipped targets that are kept.</summary>
    public const int MaxSkipped = 256;

    /// <summary>Replaces an undefined status, drops missing or negative skipped targets and those beyond <see cref="MaxSkipped"/>, and cleans the attachment name.</summary>
    public ErasureRecordEnd Normalize() => new()
    {
        Status = Enum.IsDefined(Status) ? Status : RecordStatus.Aborted,
        Skipped = [.. (Skipped ?? []).Where(skipped => skipped is not null && skipped.DiskId >= 0).Take(MaxSkipped)],
        AttachmentFileName = ErasureRecordText.CleanFileName(AttachmentFileName)
    };

    /// <summary>Serialized with the protocol options; enums are written by name.</summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, ErasureRecordText.ProtocolOptions);

    /// <summary>Counterpart to <see cref="ToJson"/>; the result is normalized.</summary>
    public static ErasureRecordEnd FromJson(string json)
        => (System.Text.Json.JsonSerializer.Deserialize<ErasureRecordEnd>(json, ErasureRecordText.ProtocolOptions)
            ?? throw new System.Text.Json.JsonException("No end of an erasure record.")).Normalize();
}

/// <summary>
/// A target that was named for a job and could not be used.
/// </summary>
public sealed record RecordSkippedTarget(
    [property: JsonPropertyName("diskId")] int DiskId,
    [property: JsonPropertyName("regionId")] int RegionId,
    [property: JsonPropertyName("serialNumber")] string SerialNumber,
    [property: JsonPropertyName("partitionOffset")] long PartitionOffset = -1);

/// <summary>
/// Cleans the free text carried in erasure records and holds the options of the end line.
/// </summary>
internal static class ErasureRecordText
{
    /// <summary>Enums by name, integers not accepted.</summary>
    internal static readonly System.Text.Json.JsonSerializerOptions ProtocolOptions = new()
    {
        // A null or default value is still the field's declared shape, not an absence.
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter(namingPolicy: null, allowIntegerValues: false) }
    };

    /// <summary>
    /// Control characters are removed rather than rejected, and the text is clipped to 256
    /// characters. Text that is empty or white space is <see langword="null"/>.
    /// </summary>
    internal static string Clean(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var value = new string(text.Where(character => !char.IsControl(character)).ToArray()).Trim();

        return value.Length > ErasureRecordStart.MaxTextLength ? value[..ErasureRecordStart.MaxTextLength] : value.Length is 0 ? null : value;
    }

    /// <summary>
    /// A name that could be a path is not kept.
    /// </summary>
    internal static string CleanFileName(string fileName)
    {
        var value = Clean(fileName);

        return value is null || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value is "." or ".."
            ? null
            : value;
    }
}
