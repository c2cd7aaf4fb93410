namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>Availability of a configured backup destination.</summary>
public enum BackupDestinationStatus
{
  /// <summary>The destination can be used.</summary>
  Available,

  /// <summary>The destination is currently not reachable.</summary>
  NotAvailable,

  /// <summary>The destination has not been set up yet.</summary>
  NotConfigured
}
