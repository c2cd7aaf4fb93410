using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Threading;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Utilities;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The administrative switches for the erase actions.
///
/// The switches are registry values below <see cref="PolicyPath"/>: a value in <c>HKEY_LOCAL_MACHINE</c>
/// that prohibits wins, otherwise the value of the user root decides. A missing value allows the erase;
/// a value of false or 0, one that cannot be interpreted and a key that cannot be read prohibit it.
/// </summary>
public sealed class ErasePolicy
{
  /// <summary>Which erase action a value relates to.</summary>
  public enum Kind { TotalErase, FreeSpace }

  public ErasePolicy (RegistryKey machineRoot, RegistryKey? userRoot, string policyPath)
  {
    // The machine root is required. The user root may be null, and then only the machine value
    // decides.
    MachineRoot = machineRoot ?? throw new ArgumentNullException (nameof (machineRoot));
    UserRoot = userRoot;
    Path = policyPath;
  }

  /// <summary>The registry path of the policy values.</summary>
  public static string PolicyPath => $@"Software\Policies\{Constants.PublisherRegistryPath}\{Constants.MajorAssemblyVersion}.0\Settings";

  /// <summary>The policy of the given user, or of the current user when none is given.</summary>
  public static ErasePolicy For (string? userSid = null)
  {
    // This stays null when the SID key does not exist or cannot be opened.
    RegistryKey? userRoot = null;

    if (string.IsNullOrEmpty (userSid))
      userRoot = Registry.CurrentUser;
    else
    {
      // OpenSubKey returns null for a missing key; only the listed exceptions are caught and
      // logged.
      try { userRoot = Registry.Users.OpenSubKey (userSid); }
      catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or ArgumentException)
      { Logging.Internals.Log?.Warning ($"Policies of {userSid} not readable: {exception.Message}"); }
    }

    return new ErasePolicy (Registry.LocalMachine, userRoot, PolicyPath);
  }

  /// <summary>Whether the given user, or the client set with ForClient, may make the erase.</summary>
  public static bool IsAllowed (Kind kind, string? userSid = null) =>
    For (userSid ?? ClientSid.Value).Allows (kind);

  /// <summary>Sets the client whose policy IsAllowed reads, until the result is disposed.</summary>
  public static IDisposable ForClient (string userSid)
  {
    // AsyncLocal lets the client flow into async continuations of the caller. Dispose restores the
    // previous client, so scopes can nest.
    string? previous = ClientSid.Value;
    ClientSid.Value = userSid;
    return new ClientScope (previous);
  }

  /// <summary>The machine root of the policy values.</summary>
  public RegistryKey MachineRoot { get; }

  /// <summary>The user root of the policy values, null when there is none.</summary>
  public RegistryKey? UserRoot { get; }

  /// <summary>The path of the policy values below the roots.</summary>
  public string Path { get; }

  /// <summary>Whether the erase action is allowed.</summary>
  public bool Allows (Kind kind)
  {
    string valueName = ValueName (kind);

    // A machine prohibition always wins. A machine value of true does not override a user value of
    // false.
    if (Read (MachineRoot, valueName) == false)
      return false;

    // Without a user root, anything the machine does not prohibit is allowed.
    return UserRoot is null || Read (UserRoot, valueName) != false;
  }

  private static string ValueName (Kind kind) =>
    kind switch
    {
      Kind.TotalErase => SharedGlobals.Policy_Allow_TotalEraseRegKeyName,
      Kind.FreeSpace => SharedGlobals.Policy_Allow_FreeSpaceWipingRegKeyName,
      _ => throw new ArgumentOutOfRangeException (nameof (kind))
    };

  // null: not set; a value that cannot be read or interpreted prohibits
  private bool? Read (RegistryKey root, string valueName)
  {
    object? value;

    try
    {
      using RegistryKey? key = root.OpenSubKey (Path);
      // A missing key or value gives null, which counts as not set and allows the erase.
      value = key?.GetValue (valueName);
    }
    catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
    {
      Logging.Internals.Log?.Warning ($"Policy {valueName} not readable: {exception.Message}");
      return false;
    }

    switch (value)
    {
      case null:
        return null;
      // A REG_DWORD arrives as int and a REG_QWORD as long.
      case int intValue:
        return intValue != 0;
      case long longValue:
        return longValue != 0;
      case string text:
        if (string.IsNullOrWhiteSpace (text))
          return null;
        // bool.TryParse ignores case, so "TRUE" allows. "0" and "1" fall through to the number
        // parse; "yes" is prohibited.
        if (bool.TryParse (text.Trim(), out bool flag))
          return flag;
        if (long.TryParse (text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
          return number != 0;
        break;
    }

    // Binary and multi-string values also end here.
    Logging.Internals.Log?.Warning ($"Policy {valueName} has the value '{value}', which is read as prohibited");
    return false;
  }

  private static readonly AsyncLocal<string?> ClientSid = new ();

  private sealed class ClientScope (string? previous) : IDisposable
  {
    public void Dispose() => ErasePolicy.ClientSid.Value = previous;
  }
}
