using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// The switch for the reset for sale. The value sits in the HKLM key of
/// ErasePolicy.PolicyPath. If it is absent or any value other than 1, the switch is off.
/// </summary>
public static class ResetForSaleSwitch
{
    /// <summary>
    /// The registry value the switch is read from.
    /// </summary>
    public const string ValueName = "EnableResetForSale";

    /// <summary>
    /// Whether the reset for sale is switched on.
    /// </summary>
    public static bool IsEnabled => IsEnabledIn(Registry.LocalMachine, ErasePolicy.PolicyPath);

    /// <summary>
    /// The check behind <see cref="IsEnabled"/> against a given root key, so it can be
    /// verified without writing to HKLM.
    /// </summary>
    internal static bool IsEnabledIn(RegistryKey root, string path)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            // Only a DWORD of 1 counts; a string "1" or a QWORD 1 comes back as string or long and
            // leaves the switch off.
            return key?.GetValue(ValueName) is int enabled && enabled == 1;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                   or UnauthorizedAccessException or IOException)
        {
            // An unreadable key reads as off, so the reset for sale stays disabled instead of
            // throwing.
            return false;
        }
    }
}
