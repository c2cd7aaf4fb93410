namespace MelsaRa.Shared.Lib.DiskControls.FileBackup;

/// <summary>
/// Toggles between the two source files layouts.
/// </summary>
public enum BackupSourceViewMode
{
  /// <summary>Large icon tiles.</summary>
  Tiles,

  /// <summary>A detailed list with columns.</summary>
  Details
}
