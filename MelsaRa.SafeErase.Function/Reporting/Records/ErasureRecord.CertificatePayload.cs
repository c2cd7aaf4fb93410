using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// Represents the structured payload included within an erasure certificate. This class captures
/// detailed metadata about an erasure operation, including identifying information, execution
/// context, per-target results, audit events, and verification status.
/// </summary>
/// <remarks>The ErasureRecord typically serves as the data contract for certificate generation or as an audit
/// log entry for compliance and security verification. It includes fields for traceability, operator and site
/// attribution, execution environment, cryptographic attestation, per-target outcome data with detailed error
/// information, and a structured audit event trail. Use this class to model, serialize, or deserialize erasure
/// operation records for reporting, compliance, or forensic review purposes. The class is thread-safe if instances
/// are not mutated after construction.</remarks>
public sealed record class ErasureRecord {
  /// <summary>
  /// Gets the schema version.
  /// </summary>
  [JsonPropertyName("schemaVersion")]
  public string SchemaVersion { get; init; }

  /// <summary>
  /// Gets ID of the erase job.
  /// </summary>
  [JsonPropertyName("jobId")]
  public Guid JobId { get; init; }

  /// <summary>
  /// Gets a value indicating whether the job's lifecycle has completed.
  /// </summary>
  /// <remarks>True if the job has reached its final state; otherwise, false.</remarks>
  [JsonPropertyName("isComplete")]
  public bool IsComplete { get; init; }

  /// <summary>
  /// Gets the ErasureRecord ID of the original record if an initial record has been superseded.
  /// </summary>
  [JsonPropertyName("supersedes")]
  public Guid? Supersedes { get; init; }

  /// <summary>
  /// Gets expanded reason for why this ErasureRecord is marked Void.
  /// </summary>
  [JsonPropertyName("voidReasonRecord")]
  public ErasureRecord? VoidReasonRecord { get; init; }

  /// <summary>
  /// Gets the date and time the ErasureRecord is created.
  /// </summary>
  [JsonPropertyName("generatedUtc")]
  public DateTimeOffset GeneratedUtc { get; init; }

  /// <summary>
  /// Gets the software name, origin, version, and name of the assembly identifying the process within the assembly
  /// that created this <see cref="ErasureRecord"/>.
  /// </summary>
  [JsonPropertyName("creator")]
  public string Creator { get; init; }

  /// <summary>
  /// Gets the required information about the transceiving of evidence from the system where erasures were performed
  /// to the location where records are being stored as well as whether any physical tampering with the drives
  /// involved occurred.
  /// </summary>
  [JsonPropertyName("chainOfCustody")]
  public ChainOfCustody ChainOfCustody { get; init; }

  /// <summary>
  /// Gets a unique fingerprint identifying a machine.
  /// </summary>
  /// <remarks>
  /// First 128 bits of MachineGUID.
  /// </remarks>
  [JsonPropertyName("machineIdentifier")]
  public string MachineIdentifier { get; init; }

  /// <summary>
  /// Gets the settings defined by the operator that indicate how the erasure should occur.
  /// </summary>
  [JsonPropertyName("requestedErasureMethod")]
  public RecordMethod RequestedErasureMethod { get; init; }

  /// <summary>
  /// Gets the date and time the erasure job is started.
  /// </summary>
  [JsonPropertyName("jobStartedUtc")]
  public DateTimeOffset? JobStartedUtc { get; init; }

  /// <summary>
  /// Gets the date and time the erasure job is concluded.
  /// </summary>
  [JsonPropertyName("jobEndedUtc")]
  public DateTimeOffset? JobEndedUtc { get; init; }

  /// <summary>
  /// Gets a value indicating whether the services on the service machine were used to conduct a drive wipe.
  /// </summary>
  [JsonPropertyName("selfErased")]
  public bool? SelfErased { get; init; }

  /// <summary>
  /// Gets the OS where the erasure occurred.
  /// </summary>
  [JsonPropertyName("environment")]
  public RecordEnvironment? Environment { get; init; }

  /// <summary>
  /// Gets the size in bytes of the memory growth that occurred during erasure.
  /// </summary>
  [JsonPropertyName("memoryUsageGrowthBytes")]
  public long? MemoryUsageGrowthBytes { get; init; }

  /// <summary>
  /// Gets the drive target erasure results with additional data for the failed drives.
  /// </summary>
  /// <remarks>
  /// A failure signified by the lack of the Success result by design does not delete a key generated for the purpose
  /// of erasing the drive. The key remains, but the ciphertext remains on the failed drive. From a compliance-
  /// standpoint, this more-or-less technically reverts to an 'Unrecoverable error' wipe state. The key can be
  /// imported, and then a new erasure can be run using that key target, replacing it with an encryption using a
  /// different key.
  /// </remarks>
  [JsonPropertyName("targets")]
  public IReadOnlyList<ErasureRecord.RecordTarget> Targets { get; init; }

  /// <summary>
  /// Gets audit events stream spanning the entire lifecycle of the job (acquire, start, progress/checkpoints,
  /// verification, complete, errors) with context.
  /// </summary>
  /// <example>
  ///     [
  ///         {
  ///         "utc": "2026-06-12T18:05:27.123Z"
  ///         "type": "lifecycle-start",
  ///         "data": null
  ///         },
  ///         {
  ///         "utc": "2026-06-12T18:05:27.123Z"
  ///         "type": "enclosure-device-relation",
  ///         "data": {
  ///           "path": "/dev/sg4",
  ///           "enclosurePath": "/dev/sg2",
  ///           "relation": "UsqBridge",
  ///         }
  ///         },
  ///         {
  ///         "utc": "2026-06-12T18:05:27.123Z"
  ///         "type": "job-start",
  ///         "data": "65536"
  ///         },
  ///         {
  ///         "type": "block-uncoalesced",
  ///         "utc": "2026-06-12T18:05:29.123Z",
  ///         "data": "65535"
  ///         },
  ///         {
  ///         "type": "drive-done",
  ///         "utc": "2026-06-12T18:05:30.123Z",
  ///         "data": {
  ///           "bytesWritten": 474019516416
  ///         }
  ///         },
  ///         {
  ///         "type": "drive-error",
  ///         "utc": "2026-06-12T18:05:35.123Z",
  ///         "data": {
  ///           "errorSkip": 1137140,
  ///           "driveSkip": 13054,
  ///           "payload": "Exception;System.Runtime.InteropServices.COMException;0x88999088;The requested operation was unsuccessful.;HRESULT 0x88999088"
  ///         }
  ///         },
  ///         {
  ///         "utc": "2026-06-12T18:08:01.123Z",
  ///         "type": "lifecycle-end",
  ///         "data": null
  ///         }
  ///     ]
  /// </example>
  [JsonPropertyName("audits")]
  public IReadOnlyList<RecordItem<string>> Audits { get; init; }

  /// <summary>
  /// Gets whether the erasure was successful.
  /// </summary>
  [JsonPropertyName("isSuccess")]
  public bool IsSuccess { get; init; }

  /// <summary>
  /// Gets signature record.
  /// </summary>
  [JsonPropertyName("signature")]
  public Signature Signature { get; init; }

  /// <summary>
  /// Represents target media.
  /// </summary>
  /// <param name="Kind">General category of the device.</param>
  /// <param name="Manufacturer">Vendor from READ CAPACITY(16) / INQUIRY or StorageDevice.Vendor.</param>
  /// <param name="Model">Model.</param>
  /// <param name="SerialNumber">Serial.</param>
  /// <param name="Firmware">Firmware.</param>
  /// <param name="BusType">Interface (SATA, NVMe, NVMe/sRIOV, USB-UAS, SAS, SCSI, HAMR, NVMe/RoCE).</param>
  /// <param name="MediaType">Underlying media (HDD, SSD, NVMe).</param>
  /// <param name="CapacityBytes">Capacity (bytes).</param>
  /// <param name="LogicalSectorSize">Logical block size.</param>
  /// <param name="AssetTag">For SCSI only if available.</param>
  /// <param name="Partition">Container relationship  (RAID/VROC, NVMeoF).</param>
  /// <param name="Method">Settings used to select operation style that defines standard-specific behavior.</param>
  /// <param name="Result">Erasure result.</param>
  /// <param name="BytesWritten">Only if the job is cancelled or errors.</param>
  /// <param name="Errors">Errors.</param>
  /// <param name="Verification">Verification record.</param>
  /// <param name="Disposition">Marks drive as defective per ISO 27001.</param>
  public sealed record class RecordTarget(
    [property: JsonPropertyName("kind")] RecordTargetKind Kind,
    [property: JsonPropertyName("manufacturer")] string Manufacturer,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("serialNumber")] string SerialNumber,
    [property: JsonPropertyName("firmware")] string Firmware,
    [property: JsonPropertyName("busType")] string BusType,
    [property: JsonPropertyName("mediaType")] RecordMediaType? MediaType,
    [property: JsonPropertyName("capacityBytes")] long? CapacityBytes,
    [property: JsonPropertyName("logicalSectorSize")] int? LogicalSectorSize,
    [property: JsonPropertyName("assetTag")] string AssetTag,
    [property: JsonPropertyName("partition")] RecordPartition Partition,
    [property: JsonPropertyName("method")] RecordMethod Method,
    [property: JsonPropertyName("result")] RecordTargetResult Result,
    [property: JsonPropertyName("bytesWritten")] long? BytesWritten,
    [property: JsonPropertyName("errors")] List<RecordError> Errors,
    [property: JsonPropertyName("verification")] RecordVerification Verification,
    [property: JsonPropertyName("disposition")] RecordDisposition? Disposition);
}

/// <summary>
/// Provides a JSON serializer context for serializing and deserializing <see
/// cref="ErasureRecord"/> instances and related types.
/// </summary>
/// <remarks>Use this context to enable source-generated, high-performance serialization of <see
/// cref="ErasureRecord"/> and its associated types. This is particularly useful when strict
/// JSON output formatting is required, such as for interoperability with external systems or
/// consistent API responses. The context is immutable and thread-safe.</remarks>
[JsonSerializable(typeof(ErasureRecord))]
[JsonSerializable(typeof(ErasureRecordDeletionNote))]
[JsonSerializable(typeof(List<RecordItem>))]
internal sealed partial class ErasureRecordJsonContext: JsonSerializerContext {
}
