using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles;

/// <summary>
/// A node in a backup's file tree — the root, a volume, a folder, or a file. <see cref="IsSelected"/> is a
/// tri-state <see langword="bool?"/>: <see langword="true"/>, <see langword="false"/> or <see langword="null"/>
/// (some but not all children selected).
/// </summary>
public interface IRestoreFileNode
{
  /// <summary>Last path component of the node.</summary>
  string Name { get; }

  /// <summary>Original absolute path of the node.</summary>
  string FullPath { get; }

  /// <summary>File size in bytes.</summary>
  long Length { get; }

  /// <summary>File creation date/time, or <see langword="null"/> when not known.</summary>
  DateTime? CreationTime { get; }

  /// <summary>Newest creation time among the node's children, or <see langword="null"/> when not known.</summary>
  DateTime? ChildrenMaxCreationTime { get; }

  /// <summary>Total size of the files below this node.</summary>
  long ChildrenFilesLength { get; }

  /// <summary>True only for the tree's root node.</summary>
  bool IsRoot { get; }

  /// <summary>True for a volume/partition root.</summary>
  bool IsVolume { get; }

  /// <summary>True only for a real folder — not a volume.</summary>
  bool IsFolder { get; }

  /// <summary>True only for a real file.</summary>
  bool IsFile { get; }

  /// <summary>True for a special parent folder node.</summary>
  bool IsSpecialParentFolder { get; }

  /// <summary>Tri-state inclusion flag; <see langword="null"/> means "some children selected".</summary>
  bool? IsSelected { get; set; }

  /// <summary>Number of children of this node.</summary>
  long ChildrenCount { get; }

  /// <summary>Child nodes.</summary>
  IEnumerable<IRestoreFileNode> Children { get; }

  /// <summary>True if any child is selected.</summary>
  bool AtLeastOneChildSelected { get; }

  /// <summary>The selected children of this node.</summary>
  IReadOnlyList<IRestoreFileNode> AllSelectedChildren { get; }

  /// <summary>Total size of the selected files below this node.</summary>
  long ChildrenFilesLengthEnabled { get; }
}

/// <summary>
/// A built (or already loaded) file-tree source.
/// </summary>
public interface IRestoreFileSource
{
  /// <summary>The root node of the tree.</summary>
  IRestoreFileNode Root { get; }

  /// <summary>True when the source has already been loaded.</summary>
  bool IsAlreadyLoaded { get; }

  /// <summary>Builds the tree, reporting progress and honouring cancellation.</summary>
  void Build(IProgress<int>? progress, System.Threading.CancellationToken token);
}
