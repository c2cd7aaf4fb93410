namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>How a job ended. Written by name.</summary>
	public enum RecordStatus
	{
		Success,
		Warning,
		Error,
		Failed,
		Aborted
	}

	/// <summary>What kind of erasure a job was. Written by name.</summary>
	public enum RecordJobType
	{
		FileErase,
		DriveErase,
		DriveOverwrite,
		FreeSpaceErase,
		Mixed,
		ResetForSale
	}

	/// <summary>What kind of target was erased. Written by name.</summary>
	public enum RecordTargetKind
	{
		PhysicalDisk,
		Partition,
		FreeSpace
	}

	/// <summary>How the erasure of one target ended. Written by name.</summary>
	public enum RecordTargetResult
	{
		Success,
		Failed,
		Stopped,
		Skipped,
		Aborted
	}

	/// <summary>The environment the erasure ran in. Written by name.</summary>
	public enum RecordEnvironment
	{
		Standard,
		Fortress,
		BlueCon,
		WindowsReset
	}

	/// <summary>The media type of a drive. Written by name.</summary>
	public enum RecordMediaType
	{
		HDD,
		SSD,
		Floppy,
		Unknown
	}

	/// <summary>The NIST SP 800-88 kind of sanitization a method stands for. Written by name.</summary>
	public enum NistMethod
	{
		Clear,
		Logical,
		Solid,
		StandardMethod
	}

	/// <summary>Why the selected method was replaced. Written by name.</summary>
	public enum RecordOverrideReason
	{
		SolidEraseForSsd
	}

	/// <summary>The sanitization technique. Written by name.</summary>
	public enum RecordTechnique
	{
		Overwrite
	}

	/// <summary>What one overwrite pass writes. Written by name.</summary>
	public enum RecordPassPattern
	{
		Fixed,
		Random
	}

	/// <summary>How a target was verified. Written by name.</summary>
	public enum VerificationMethod
	{
		CompletionStatus
	}

	/// <summary>How the verification of a target went. Written by name.</summary>
	public enum VerificationResult
	{
		Passed,
		Failed,
		NotPerformed
	}

	/// <summary>The NIST SP 800-88 / FIPS 199 confidentiality impact of the erased data. Written by name.</summary>
	public enum RecordClassification
	{
		Low,
		Moderate,
		High
	}

	/// <summary>What happens to the medium after the erasure (NIST SP 800-88). Written by name.</summary>
	public enum RecordDisposition
	{
		Reuse,
		Release,
		Destroy
	}

	/// <summary>The state of a record in the chain of its computer.</summary>
	public enum ChainState
	{
		Intact,
		Changed,
		Deleted,
		Gap,
		NotInChain
	}

	/// <summary>What a chain element is. Written by name in the chain report.</summary>
	public enum ChainElementKind
	{
		Record,
		DeletionNote
	}
}
