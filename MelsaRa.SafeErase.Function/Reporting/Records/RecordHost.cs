using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// The computer the erasure ran on: its name, the Windows domain or workgroup, the operating system and the environment.
	/// </summary>
	public sealed class RecordHost
	{
		/// <summary>The host name the record was generated on.</summary>
		[JsonPropertyName("computerName")]
		[JsonRequired]
		public string? ComputerName { get; set; } = string.Empty;

		/// <summary>The Windows domain or workgroup the computer is joined to.</summary>
		[JsonPropertyName("domain")]
		[JsonRequired]
		public string? Domain { get; set; }

		/// <summary>The operating system as reported.</summary>
		[JsonPropertyName("os")]
		[JsonRequired]
		public string? Os { get; set; }

		/// <summary>The environment the erasure ran in.</summary>
		[JsonPropertyName("environment")]
		[JsonRequired]
		public RecordEnvironment? Environment { get; set; }
	}
}
