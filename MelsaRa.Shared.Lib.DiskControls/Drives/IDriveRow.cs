using MelsaRa.Shared.Lib.UI.Controls;
using System.ComponentModel;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.DiskControls.Drives;

/// <summary>
/// A row the Drives tab can render: either a partition/volume detail row, or the disk row itself used as its
/// own grouping header.
/// </summary>
public interface IDriveRow : INotifyPropertyChanged
{
  /// <summary>True when this row stands for the whole drive rather than one of its partitions.</summary>
  bool IsDrive { get; }

  /// <summary>The drive-level row this partition belongs to, or <see langword="null"/> when there is none.</summary>
  IDriveRow? ParentDrive { get; }

  /// <summary>True when the row is hidden.</summary>
  bool IsHidden { get; }

  /// <summary>True when the row is drawn indented below its drive.</summary>
  bool IsIndented { get; }

  /// <summary>Always shown verbatim next to the checkbox.</summary>
  string DisplayName { get; }

  /// <summary>Icon shown for the row.</summary>
  ImageSource? Icon { get; }

  /// <summary>Sort key of the row.</summary>
  long SortIndex { get; }

  /// <summary>Effective type label shown for the row.</summary>
  string TypeText { get; }

  /// <summary>Filesystem name; empty for free space/unallocated and unknown types.</summary>
  string FileSystem { get; }

  /// <summary>Total size in bytes; fixed at scan time.</summary>
  ulong Size { get; }

  /// <summary>Used bytes; <see langword="null"/> renders "—" where the value is unknown.</summary>
  ulong? UsedSpace { get; }

  /// <summary>Derived free bytes; <see langword="null"/> exactly where <see cref="UsedSpace"/> is.</summary>
  ulong? Free { get; }

  /// <summary>Fill level the grid progress bar binds directly.</summary>
  long FillGrade { get; }

  /// <summary>True for an empty (unallocated) region.</summary>
  bool IsEmptyRegion { get; }

  /// <summary>Flags OS/EFI/recovery partitions so the selectors can require explicit confirmation.</summary>
  bool IsSystem { get; }

  /// <summary>Extra information about the row. Empty for rows with nothing special to say.</summary>
  string InfoTag { get; }

  /// <summary>Manufacturer/model of the drive, or <see langword="null"/> when unknown.</summary>
  string? DriveModel { get; }

  /// <summary>This drive's partition table style, or <see langword="null"/> when unknown.</summary>
  string? PartitionStyleText { get; }

  /// <summary>
  /// Checkbox state. <see langword="null"/> is the greyed "some children selected" state.
  /// </summary>
  bool? Selected { get; set; }

  /// <summary>False where no checkbox renders.</summary>
  bool HasCheckBox { get; }

  /// <summary>Whether the row can currently be selected.</summary>
  bool IsSelectable { get; }

  /// <summary>Short text badge shown in the same column position as a custom checkbox.</summary>
  string StatusText { get; }

  /// <summary>Visual tone for <see cref="StatusText"/>.</summary>
  PillTone StatusTone { get; }

  /// <summary>What the hovering tooltip shows.</summary>
  string ToolTip { get; }
}
