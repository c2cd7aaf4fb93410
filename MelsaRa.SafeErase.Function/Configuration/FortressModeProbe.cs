namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// What an inspection of a running environment found of Fortress Mode.
/// </summary>
public readonly record struct FortressModeProbe (
  bool PayloadPresent,
  bool BootEntryPresent,
  bool HasIdentifier,
  bool RebuildRecommended,
  bool IntegratedVersionKnown,
  string? IntegratedVersionText,
  string? InstallPath,
  bool WindowsReEnabled);
