namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>Kind of storage a backup destination points to.</summary>
public enum BackupDestinationType
{
  /// <summary>A folder on a local drive.</summary>
  LocalFolder,

  /// <summary>A shared folder on the network.</summary>
  NetworkShare,

  /// <summary>A WebDAV server.</summary>
  WebDav,

  /// <summary>An S3-compatible object storage.</summary>
  S3Compatible
}
