using System;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The status of Fortress Mode on this computer as last derived (FortressModeDetection.Apply).
/// </summary>
public sealed class FortressModeState
{
  public bool IsConfigured { get; set; }

  public FortressModeStatus Status { get; set; }

  public FortressModeUpdateReason UpdateReason { get; set; }

  /// <summary>The integrated engine version, null when it is not known.</summary>
  public string? Version { get; set; }

  public string? InstallPath { get; set; }

  public bool WindowsReEnabled { get; set; }

  public DateTime? LastUpdatedUtc { get; set; }
}

/// <summary>The status of Fortress Mode.</summary>
public enum FortressModeStatus
{
  NotConfigured,
  UpToDate,
  UpdateRequired
}

/// <summary>Why Fortress Mode needs an update.</summary>
public enum FortressModeUpdateReason
{
  None,
  SoftwareUpdate,
  UpdateCheckIncomplete
}
