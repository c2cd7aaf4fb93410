using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// One erased target with its device facts, its method, its verification and its result.
	/// </summary>
	public sealed class RecordTarget
	{
		/// <summary>What kind of target this is.</summary>
		[JsonPropertyName("kind")]
		[JsonRequired]
		public RecordTargetKind Kind { get; set; }

		/// <summary>The drive's vendor; <c>null</c> when the device did not report one.</summary>
		[JsonPropertyName("manufacturer")]
		[JsonRequired]
		public string? Manufacturer { get; set; }

		/// <summary>The drive or volume model; <c>null</c> when absent.</summary>
		[JsonPropertyName("model")]
		[JsonRequired]
		public string? Model { get; set; }

		/// <summary>The drive's serial number; <c>null</c> when the drive reported none.</summary>
		[JsonPropertyName("serialNumber")]
		[JsonRequired]
		public string? SerialNumber { get; set; }

		/// <summary>The drive's firmware revision; <c>null</c> when not reported.</summary>
		[JsonPropertyName("firmware")]
		[JsonRequired]
		public string? Firmware { get; set; }

		/// <summary>The drive's bus type, e.g. SATA or USB.</summary>
		[JsonPropertyName("busType")]
		[JsonRequired]
		public string? BusType { get; set; }

		/// <summary>The drive's media type.</summary>
		[JsonPropertyName("mediaType")]
		[JsonRequired]
		public RecordMediaType? MediaType { get; set; }

		/// <summary>The medium's capacity in bytes.</summary>
		[JsonPropertyName("capacityBytes")]
		[JsonRequired]
		public long? CapacityBytes { get; set; }

		/// <summary>The logical sector size reported by the device; <c>null</c> when it could not be determined.</summary>
		[JsonPropertyName("logicalSectorSize")]
		[JsonRequired]
		public int? LogicalSectorSize { get; set; }

		/// <summary>The asset tag of the drive.</summary>
		[JsonPropertyName("assetTag")]
		[JsonRequired]
		public string? AssetTag { get; set; }

		/// <summary>The byte range of the target that was erased, with its volume description.</summary>
		[JsonPropertyName("partition")]
		[JsonRequired]
		public RecordPartition? Partition { get; set; }

		/// <summary>The method that was applied to this target, plus its passes.</summary>
		[JsonPropertyName("method")]
		[JsonRequired]
		public RecordMethod? Method { get; set; }

		/// <summary>The verification of this target.</summary>
		[JsonPropertyName("verification")]
		[JsonRequired]
		public RecordVerification? Verification { get; set; }

		/// <summary>The target's result.</summary>
		[JsonPropertyName("result")]
		[JsonRequired]
		public RecordTargetResult Result { get; set; }

		/// <summary>The number of bytes written to this target.</summary>
		[JsonPropertyName("bytesWritten")]
		[JsonRequired]
		public long? BytesWritten { get; set; }

		/// <summary>The disposition of the target, or <c>null</c> when there is none.</summary>
		[JsonPropertyName("disposition")]
		[JsonRequired]
		public RecordDisposition? Disposition { get; set; }

		/// <summary>The errors recorded for this target.</summary>
		[JsonPropertyName("errors")]
		[JsonRequired]
		public List<RecordError> Errors { get; set; } = new List<RecordError>();
	}
}
