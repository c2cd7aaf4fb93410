using MelsaRa.SafeErase.Function.Configuration.Settings;
using System;
using System.Security;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The status of Fortress Mode of a running environment, derived from a probe of it, and the reset of
/// Fortress Mode on this computer.
/// </summary>
public static class FortressModeDetection
{
  /// <summary>
  /// Applies a probe of a running environment to a state.
  /// </summary>
  /// <returns>Whether anything was changed.</returns>
  public static bool Apply (FortressModeState state, FortressModeProbe probe)
  {
    // Fortress Mode counts as configured only when all three are present.
    var configured = probe.PayloadPresent && probe.BootEntryPresent && probe.HasIdentifier;

    // An update reason exists only when configured and a rebuild is recommended. With an unknown
    // integrated version the reason is UpdateCheckIncomplete.
    var reason = (configured && probe.RebuildRecommended)
      ? (probe.IntegratedVersionKnown ? FortressModeUpdateReason.SoftwareUpdate : FortressModeUpdateReason.UpdateCheckIncomplete)
      : FortressModeUpdateReason.None;

    var status = !configured
      ? FortressModeStatus.NotConfigured
      : reason != FortressModeUpdateReason.None ? FortressModeStatus.UpdateRequired : FortressModeStatus.UpToDate;

    var version = configured && probe.IntegratedVersionKnown ? probe.IntegratedVersionText : null;

    var path = configured ? probe.InstallPath : null;

    // When every derived field already matches, nothing is written. LastUpdatedUtc is never
    // touched here.
    if (state.IsConfigured == configured && state.Status == status && state.UpdateReason == reason &&
        state.Version == version && state.InstallPath == path && state.WindowsReEnabled == probe.WindowsReEnabled)
      return false;

    state.IsConfigured = configured;
    state.Status = status;
    state.UpdateReason = reason;
    state.Version = version;
    state.InstallPath = path;
    // WindowsReEnabled is taken from the probe even when Fortress Mode is not configured.
    state.WindowsReEnabled = probe.WindowsReEnabled;
    return true;
  }

  /// <summary>
  /// Resets the state to not configured.
  /// </summary>
  public static void Clear (FortressModeState state)
  {
    // Unlike Apply, this clears LastUpdatedUtc and leaves WindowsReEnabled as it is.
    state.IsConfigured = false;
    state.Status = FortressModeStatus.NotConfigured;
    state.UpdateReason = FortressModeUpdateReason.None;
    state.Version = null;
    state.InstallPath = null;
    state.LastUpdatedUtc = null;
  }

  /// <summary>
  /// Removes Fortress Mode from this computer: the identifier and version in the settings, the derived
  /// state, and the registration in the registry.
  /// </summary>
  public static void Forget (GlobalSettings settings) =>
    Forget (settings, FortressRegistration.ForThisComputer());

  internal static void Forget (GlobalSettings settings, FortressRegistration registration)
  {
    // The settings are cleared first. If clearing the registry fails, this is only logged, and the
    // settings stay cleared.
    settings.ExclusiveModeIdentifier = null;
    settings.ExclusiveModeVersion = null;
    Clear (settings.FortressMode);

    try { registration.Clear(); }
    catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException)
    { Logging.Internals.Log?.Warning ($"Fortress Mode: identifier not removed from the registry: {exception.Message}"); }
  }
}
