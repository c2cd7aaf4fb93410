namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// A rough estimate of how long the Windows side of a reset takes: a fixed
/// hour plus the volume's data above a new install at media speed.
/// </summary>
public static class ResetForSaleDuration
{
	/// <summary>
	/// The size taken as a new Windows install (30 GiB).
	/// </summary>
	internal const long NewWindowsBytes = 30L << 30;

	// assumed write throughput per media type
	internal const long SsdBytesPerSecond = 400L << 20;
	internal const long HddBytesPerSecond = 120L << 20;

	/// <summary>
	/// The number on the screen in hours, rounded up and at least one.
	/// </summary>
	public static int EstimateHours( long volumeSizeBytes, bool isSsd )
	{
		// Volumes up to 30 GiB count as no data and give exactly one hour. A 230 GiB SSD: 200 GiB
		// at 400 MiB/s is 512 s, 4112 s in all, shown as 2.
		var data = Math.Max( 0L, volumeSizeBytes - NewWindowsBytes );
		var seconds = 3600.0 + data /
			(double)( isSsd ? SsdBytesPerSecond : HddBytesPerSecond );

		return Math.Max( 1, (int) Math.Ceiling( seconds / 3600.0 ) );
	}
}
