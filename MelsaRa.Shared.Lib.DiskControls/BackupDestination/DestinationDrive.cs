using MelsaRa.Shared.Lib.DiskControls.Drives;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>Classifies a drive row for the destination selector's grouping and notices.</summary>
public enum DestinationDriveKind
{
  /// <summary>A local fixed disk.</summary>
  Fixed,

  /// <summary>A removable volume (USB/SD).</summary>
  Removable,

  /// <summary>A mapped network drive (connection state worth surfacing).</summary>
  Network
}

/// <summary>Secondary suitability hints shown when no configured destination is recommended yet.</summary>
internal enum DriveRecommendation
{
  /// <summary>Recommended as a destination.</summary>
  Recommended,

  /// <summary>Removable volume; best secondary existing-drive option.</summary>
  Suitable,

  /// <summary>This is the drive whose bytes the backup reads.</summary>
  SameAsSource,

  /// <summary>Below the user-configured minimum free space.</summary>
  NotEnoughSpace
}
