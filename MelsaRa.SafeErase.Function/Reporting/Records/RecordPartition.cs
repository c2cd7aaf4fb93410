using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// The byte range of the target that was erased, plus the description of the volume: its file system and its name. The offset is <c>null</c> when no
	/// offset is known.
	/// </summary>
	public sealed class RecordPartition
	{
		/// <summary>Where the erased range starts, in bytes; <c>null</c> when not known.</summary>
		[JsonPropertyName("offsetBytes")]
		[JsonRequired]
		public long? OffsetBytes { get; set; }

		/// <summary>How many bytes were erased.</summary>
		[JsonPropertyName("sizeBytes")]
		[JsonRequired]
		public long? SizeBytes { get; set; }

		/// <summary>The volume's file system as the operating system reports it.</summary>
		[JsonPropertyName("fileSystem")]
		[JsonRequired]
		public string? FileSystem { get; set; }

		/// <summary>The volume with its description.</summary>
		[JsonPropertyName("volume")]
		[JsonRequired]
		public string? Volume { get; set; }
	}
}
