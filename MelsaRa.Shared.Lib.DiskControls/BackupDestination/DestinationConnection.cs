namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>The reason a connection test failed, in terms the destination kind can explain.</summary>
public enum DestinationConnectionFailure
{
  /// <summary>No failure; the connection worked.</summary>
  None,

  /// <summary>No more specific classification applied.</summary>
  Unknown,

  /// <summary>The server did not answer within the allowed time.</summary>
  Timeout,

  /// <summary>The server rejected the account name or password.</summary>
  AuthenticationFailed,

  /// <summary>The host could not be resolved or reached on the network.</summary>
  HostUnreachable,

  /// <summary>SSL was used and the certificate could not be validated.</summary>
  CertificateError,

  /// <summary>The object-storage bucket was not reachable (missing or access denied).</summary>
  BucketNotFound,

  /// <summary>The typed values cannot form a valid address.</summary>
  InvalidConfiguration,

  /// <summary>The destination is reachable but does not accept writes.</summary>
  NoWritePermission,

  /// <summary>The destination has no space left.</summary>
  QuotaExceeded,

  /// <summary>The configured path was not found at the destination.</summary>
  PathNotFound
}
