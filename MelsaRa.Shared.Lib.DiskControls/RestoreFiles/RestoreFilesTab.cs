namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles;

/// <summary>Which of the three tabs is currently showing.</summary>
public enum RestoreFilesTab
{
  /// <summary>The 'Drives' (choose partitions/drives) tab.</summary>
  Drives,

  /// <summary>The 'Tree view' (file hierarchy) tab.</summary>
  TreeView,

  /// <summary>The 'All files' (directly searchable file list) tab.</summary>
  AllFiles
}
