namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// A place backups are written to: a configured destination, or a drive offered as a candidate
/// (<see cref="IsConfigured"/> false). The host's <see cref="IBackupDestinationService"/> stores them.
/// </summary>
public class BackupDestination
{
  /// <summary>Stable identity, assigned when the destination is created.</summary>
  public string Id { get; set; } = Guid.NewGuid().ToString();

  public string Name { get; set; } = string.Empty;

  /// <summary>Folder or UNC path for local/network destinations, the destination URI for WebDAV/S3.</summary>
  public string PathOrUri { get; set; } = string.Empty;

  public BackupDestinationType Type { get; set; }

  public BackupDestinationStatus Status { get; set; }

  public bool IsPrimary { get; set; }

  /// <summary>Position in the priority order (0 = first).</summary>
  public int Priority { get; set; }

  public bool IsAvailable { get; set; } = true;

  /// <summary>False for a drive candidate that is offered but not stored as a destination.</summary>
  public bool IsConfigured { get; set; } = true;

  /// <summary>Free bytes at the destination; 0 when unknown.</summary>
  public long FreeSpace { get; set; }

  /// <summary>Capacity in bytes; 0 when unknown.</summary>
  public long TotalSpace { get; set; }

  /// <summary>Bytes taken by the backups stored there.</summary>
  public long UsedByBackups { get; set; }

  public string S3Endpoint { get; set; } = string.Empty;

  public string S3BucketName { get; set; } = string.Empty;

  public bool S3UseSsl { get; set; } = true;

  public string WebDavServerUrl { get; set; } = string.Empty;

  public string WebDavPort { get; set; } = string.Empty;

  public bool WebDavUseSsl { get; set; } = true;

  public string WebDavBasePath { get; set; } = string.Empty;

  public string WebDavUsername { get; set; } = string.Empty;

  /// <summary>The key the destination's secrets are stored under (see <see cref="BackupDestinationUri"/>);
  /// empty for local and network destinations.</summary>
  public string GetCredentialKey() => Type switch
  {
    BackupDestinationType.WebDav => BackupDestinationUri.WebDavCredentialKey(WebDavServerUrl, WebDavPort, WebDavUseSsl),
    BackupDestinationType.S3Compatible => BackupDestinationUri.S3CredentialKey(S3Endpoint, S3BucketName, S3UseSsl),
    _ => string.Empty,
  };
}
