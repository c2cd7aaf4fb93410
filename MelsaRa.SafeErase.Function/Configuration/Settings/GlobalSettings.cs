using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Configuration.Settings;

/// <summary>
/// The settings of this computer, shared by its users and the agent.
/// </summary>
public sealed class GlobalSettings
{
  /// <summary>The file of the settings below the common application data folder.</summary>
  public static string DefaultPath =>
    Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData), "MelsaRa", "SafeErase", "GlobalSettings.xml");

  /// <summary>The identifier of Fortress Mode of a settings file of an earlier version (moved to the registry).</summary>
  public string? ExclusiveModeIdentifier { get; set; }

  /// <summary>The engine version of Fortress Mode of a settings file of an earlier version.</summary>
  public string? ExclusiveModeVersion { get; set; }

  /// <summary>The status of Fortress Mode on this computer.</summary>
  public FortressModeState FortressMode { get; set; } = new ();

  /// <summary>Whether the agent writes its log in detail.</summary>
  public bool DetailedServiceLog { get; set; }

  /// <summary>Whether the policy allows the erase of free space.</summary>
  public static bool Policy_AllowFreeSpaceWiping => ErasePolicy.IsAllowed (ErasePolicy.Kind.FreeSpace);

  /// <summary>The settings for the agent service, null when they cannot be read.</summary>
  public static GlobalSettings? TryLoadForService() => TryLoad (DefaultPath, out _);

  /// <summary>Whether the agent writes its log in detail: always in the rescue environment.</summary>
  public static bool IsServiceLogDetailed (GlobalSettings? settings, bool recovery) =>
    recovery || settings?.DetailedServiceLog == true;

  /// <summary>Reads a settings file; null when there is none or it cannot be read.</summary>
  internal static GlobalSettings? TryLoad (string path, out bool exists)
  {
    exists = File.Exists (path);
    if (!exists)
      return null;

    try
    {
      using FileStream stream = File.OpenRead (path);
      return (GlobalSettings?) new XmlSerializer (typeof (GlobalSettings)).Deserialize (stream);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or XmlException)
    {
      Logging.Internals.Log?.Warning ($"Settings {path} not readable: {exception.Message}");
      return null;
    }
  }
}
