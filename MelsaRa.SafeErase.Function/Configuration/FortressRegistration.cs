using System;
using System.IO;
using System.Security;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Configuration.Settings;
using MelsaRa.SafeErase.Function.Utilities;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The local Fortress Mode entry of this computer: identifier, engine version and payload checksums,
/// read from and written to the registry.
/// </summary>
public sealed class FortressRegistration (RegistryKey root, string path)
{
  /// <summary>The name of the value of the identifier.</summary>
  public const string IdentifierValueName = "ExclusiveModeIdentifier";

  /// <summary>The name of the value of the engine version.</summary>
  public const string VersionValueName = "ExclusiveModeVersion";

  /// <summary>The name of the value of the payload checksum list.</summary>
  public const string PayloadHashesValueName = "PayloadHashes";

  /// <summary>
  /// The registration of this computer below HKEY_LOCAL_MACHINE.
  /// </summary>
  public static FortressRegistration ForThisComputer() =>
    new (Registry.LocalMachine, $@"Software\{Constants.PublisherRegistryPath}\{Constants.MajorAssemblyVersion}\Settings");

  /// <summary>The root of the registration.</summary>
  public RegistryKey Root { get; } = root ?? throw new ArgumentNullException (nameof (root));

  /// <summary>
  /// The path of the registration below the root.
  /// </summary>
  public string Path { get; } = path;

  /// <summary>The identifier of the registration, null when there is none.</summary>
  public string? Identifier => Read (IdentifierValueName);

  /// <summary>The engine version of the registration, null when there is none.</summary>
  public string? Version => Read (VersionValueName);

  /// <summary>The checksum list of the registration, null when there is none.</summary>
  public string? PayloadHashes => Read (PayloadHashesValueName);

  /// <summary>
  /// Publishes the registration. A null, empty or blank value removes the respective value.
  /// </summary>
  public void Save (string? identifier, string? version, string? payloadHashes = null)
  {
    using RegistryKey key = Root.CreateSubKey (Path, true);

    // All three values are always written. Calling Save without payloadHashes therefore deletes an
    // existing checksum list.
    Write (key, IdentifierValueName, identifier);
    Write (key, VersionValueName, version);
    Write (key, PayloadHashesValueName, payloadHashes);
  }

  /// <summary>Removes all of the registration values.</summary>
  public void Clear() => Save (null, null, null);

  /// <summary>
  /// Moves an identifier in a settings file into the registry, once.
  /// </summary>
  /// <returns>Whether an identifier was moved (and removed from the file).</returns>
  /// <remarks>
  /// Nothing is moved when the registry already holds an identifier.
  /// </remarks>
  public bool MigrateFrom (GlobalSettings settings)
  {
    // An unreadable registry value reads as null, so here it counts as having no identifier.
    if (string.IsNullOrWhiteSpace (settings.ExclusiveModeIdentifier) || Identifier is not null)
      return false;

    // If the write fails, the settings keep the identifier and a later call tries again. Only
    // these two exceptions are caught.
    try
    { Save (settings.ExclusiveModeIdentifier, settings.ExclusiveModeVersion); }
    catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException)
    { return false; }

    // The file values are cleared only after the registry write has succeeded.
    settings.ExclusiveModeIdentifier = null;
    settings.ExclusiveModeVersion = null;

    Logging.Internals.Log?.Info ("Fortress Mode: identifier moved from the settings file to the registry");
    return true;
  }

  // an unreadable value counts as not set
  private string? Read (string valueName)
  {
    try
    {
      using RegistryKey? key = Root.OpenSubKey (Path);
      // A value that is not a string, or is blank, counts as not set. Unlike NetworkLogDefaults,
      // the value is not trimmed.
      return key?.GetValue (valueName) is string value && !string.IsNullOrWhiteSpace (value) ? value : null;
    }
    catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException)
    {
      Logging.Internals.Log?.Warning ($"Fortress Mode: {valueName} not readable: {exception.Message}");
      return null;
    }
  }

  private static void Write (RegistryKey key, string valueName, string? value)
  {
    // DeleteValue with false does not throw when the value is missing, so clearing twice is
    // harmless.
    if (string.IsNullOrWhiteSpace (value))
      key.DeleteValue (valueName, false);
    else
      key.SetValue (valueName, value, RegistryValueKind.String);
  }
}
