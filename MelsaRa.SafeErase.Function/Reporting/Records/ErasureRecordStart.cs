using System.Text.Json;
using System.Text.Json.Serialization;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Xml;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>The start data of an erasure record, as sent when a run begins.</summary>
public sealed class ErasureRecordStart
{
    /// <summary>The longest free text accepted.</summary>
    public const int MaxTextLength = 256;

    /// <summary>The most disks a start carries.</summary>
    public const int MaxDisks = 128;

    /// <summary>The method the operator selected.</summary>
    [JsonPropertyName("selectedMethod")]
    public EraseMethod SelectedMethod { get; set; } = EraseMethod.Random;

    /// <summary>The run type the operator chose.</summary>
    [JsonPropertyName("jobType")]
    public RecordJobType JobType { get; set; } = RecordJobType.FileErase;

    /// <summary>Whether the operator chose to anonymize personal data for the run.</summary>
    [JsonPropertyName("anonymized")]
    public bool Anonymized { get; set; }

    /// <summary>The disks the operator picked.</summary>
    [JsonPropertyName("disks")]
    public List<RecordDiskDetails> Disks { get; set; } = [];

    /// <summary>The operator's details, if given.</summary>
    [JsonPropertyName("operator")]
    public ReportOperatorDetails Operator { get; set; }

    /// <summary>The NIST media sanitization classification (SP 800-88r2) the operator chose, for the disk overwrites of a DriveErase run only; recorded as given, never validated against the disks targeted.</summary>
    [JsonPropertyName("classification")]
    public RecordClassification? Classification { get; set; }

    /// <summary>
    /// The file name of the raw run log the operator chose to attach, when they made that
    /// choice at erasure start.
    /// </summary>
    [JsonPropertyName("attachment")]
    public string AttachmentFileName { get; set; }

    /// <summary>
    /// This start with the operator-supplied free text (disk names, operator details)
    /// cleaned to display-safe lines and unknown values replaced by defaults.
    /// </summary>
    public ErasureRecordStart Normalize()
    {
        return new ErasureRecordStart
        {
            SelectedMethod = Enum.IsDefined(SelectedMethod) ? SelectedMethod : EraseMethod.Random,
            JobType = Enum.IsDefined(JobType) ? JobType : RecordJobType.DriveOverwrite,
            Anonymized = Anonymized,
            Operator = Operator is null ? null : new ReportOperatorDetails(
                ErasureRecordText.Clean(Operator.Name),
                ErasureRecordText.Clean(Operator.Title),
                ErasureRecordText.Clean(Operator.Organization),
                ErasureRecordText.Clean(Operator.Location),
                ErasureRecordText.Clean(Operator.Contact)),
            Classification = Classification is { } classification && Enum.IsDefined(classification) ? classification : null,
            AttachmentFileName = ErasureRecordText.CleanFileName(AttachmentFileName),
            Disks = (Disks ?? [])
                .Where(disk => disk is not null && !(disk.DiskId < 0))
                .Take(MaxDisks)
                .Select(disk => disk.Normalize())
                .ToList(),
        };
    }

    /// <summary>
    /// This start as the JSON the protocol sends.
    /// </summary>
    public string ToJson()
    {
        return JsonSerializer.Serialize(this, ErasureRecordText.ProtocolOptions);
    }

    /// <summary>
    /// The START read back from the protocol's JSON, normalized.
    /// </summary>
    /// <exception cref="JsonException">the starting wasn't a JSON object, or one of its properties had a type this product doesn't read</exception>
    public static ErasureRecordStart FromJson(string json)
    {
        return (JsonSerializer.Deserialize<ErasureRecordStart>(json, ErasureRecordText.ProtocolOptions)
            ?? throw new JsonException("No start of an erasure record.")).Normalize();
    }
}
