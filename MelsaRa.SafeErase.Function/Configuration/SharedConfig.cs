using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Function.Configuration.Settings;
using MelsaRa.SafeErase.Function.Core;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The configuration of the running program: culture, environment, the global settings of this computer and the
/// settings of the user.
/// </summary>
public static class SharedConfig
{
  /// <summary>The culture of the texts of the program.</summary>
  public static CultureInfo CurrentCulture { get; set; } = CultureInfo.CurrentUICulture;

  /// <summary>Whether the program runs in Windows PE (the MiniNT key exists only there).</summary>
  private static readonly Lazy<bool> InWindowsPE = new (() =>
  {
    try
    {
      using RegistryKey? key = Registry.LocalMachine.OpenSubKey (@"SYSTEM\CurrentControlSet\Control\MiniNT");
      return key is not null;
    }
    catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
    {
      Logging.Internals.Log?.Warning ($"Rescue environment not determined: {exception.Message}");
      return false;
    }
  });

  /// <summary>Whether the BlueCon edition runs within BlueCon.</summary>
  public static bool IsBlueCon => Edition.IsBlueCon && InWindowsPE.Value;

  /// <summary>Whether the program runs in Fortress Mode, the rescue environment of SafeErase.</summary>
  public static bool IsFortressMode => !Edition.IsBlueCon && InWindowsPE.Value;

  /// <summary>Whether the program runs in a rescue environment.</summary>
  public static bool IsRecoveryEnvironment => IsFortressMode || IsBlueCon;

  /// <summary>The folder of the data of the program for the user.</summary>
  public static string LocalApplicationData =>
    Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "MelsaRa", "SafeErase");

  /// <summary>The global settings of this computer, null until they are loaded.</summary>
  public static GlobalSettings? GlobalSettings { get; private set; }

  /// <summary>
  /// Loads the global settings of this computer.
  /// </summary>
  /// <param name="createNew">Whether new settings are made when there are none.</param>
  /// <returns>Whether settings are loaded.</returns>
  public static bool LoadGlobalSettings (bool createNew)
  {
    GlobalSettings? settings = GlobalSettings.TryLoad (GlobalSettings.DefaultPath, out bool exists);

    if (settings is null && !exists && createNew)
      settings = new GlobalSettings();

    if (settings is null)
      return false;

    GlobalSettings = settings;
    return true;
  }

  /// <summary>The settings of the user.</summary>
  public static UserSettings UserSettings { get; set; } = new ();
}

/// <summary>
/// The settings of the user.
/// </summary>
public sealed class UserSettings
{
  /// <summary>The folder of the reports.</summary>
  public string ReportsFolder { get; set; } =
    Environment.GetFolderPath (Environment.SpecialFolder.MyDocuments) + SharedGlobals.MyDocumentsSubfolder;

  /// <summary>Whether the one-pass method replaces the selected one on solid-state drives.</summary>
  public bool SolidErase { get; set; } = true;

  /// <summary>The answer to a volume that has to be dismounted for the erase: AlwaysAsk, AlwaysUnlock or AlwaysIgnore.</summary>
  public string CbLockVolume { get; set; } = "AlwaysAsk";

  public bool EraseMFT { get; set; } = true;

  public bool EraseFreeSpace { get; set; } = true;

  public bool EraseClusterTips { get; set; } = true;

  public bool WriteCompleteLog { get; set; }

  public bool ShowLocationAndSignatureOnReports { get; set; }

  public bool FollowLinksInFolders { get; set; }

  public bool AnonymizeReports { get; set; }

  /// <summary>The method of the erase.</summary>
  public EraseMethod StdMethod { get; set; } = EraseMethodInfo.Default;

  /// <summary>The domains whose cookies are kept.</summary>
  public List<CookieKeepEntry> CookiesToKeep { get; set; } = new ();
}
