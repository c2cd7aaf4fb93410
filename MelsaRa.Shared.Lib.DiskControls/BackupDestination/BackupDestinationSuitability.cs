namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>How well a destination suits as a backup target.</summary>
public enum BackupDestinationSuitability
{
  /// <summary>Nothing to report.</summary>
  None,

  /// <summary>An external drive, the recommended choice.</summary>
  RecommendedExternal,

  /// <summary>Lies on the same disk as Windows.</summary>
  SameDiskAsWindows,

  /// <summary>Lies on the same disk as the backup source.</summary>
  SameDiskAsSource,

  /// <summary>A folder on the network.</summary>
  NetworkFolder
}
