using System;
using System.IO;
using System.Security;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Utilities;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The preset of a machine operator for the target and alias of the network log — local machine
/// policy values, readable without elevation.
/// </summary>
public sealed class NetworkLogDefaults (RegistryKey root, string path)
{
  /// <summary>The value of the network path of the network log.</summary>
  public const string ShareValueName = "NetworkLogShare";

  /// <summary>The value of the alias of the network log.</summary>
  public const string UserValueName = "NetworkLogUser";

  /// <summary>The same path as the policy values, below HKEY_LOCAL_MACHINE.</summary>
  public static NetworkLogDefaults ForThisComputer() =>
    new (Registry.LocalMachine, $@"Software\Policies\{Constants.PublisherRegistryPath}\{Constants.MajorAssemblyVersion}.0\Settings");

  /// <summary>
  /// This is null when the value is missing, blank, not a string or unreadable.
  /// </summary>
  public string? Share => Read (ShareValueName);

  public string? User => Read (UserValueName);

  // an unreadable value counts as not set
  private string? Read (string valueName)
  {
    try
    {
      using RegistryKey? key = root.OpenSubKey (path);
      // The value is returned trimmed, so " \\srv\logs " gives "\\srv\logs".
      return key?.GetValue (valueName) is string value && !string.IsNullOrWhiteSpace (value) ? value.Trim() : null;
    }
    catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException)
    {
      Logging.Internals.Log?.Warning ($"Network log presets: {valueName} not readable: {exception.Message}");
      return null;
    }
  }
}
