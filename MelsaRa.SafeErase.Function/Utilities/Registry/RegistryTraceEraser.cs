using Microsoft.Win32;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Utilities.Registry
{
    /// <summary>
    /// Checks for and deletes whitelisted traces like recently typed URLs and form histories in the HKEY_CURRENT_USER part of the registry.
    /// </summary>
    public static class RegistryTraceEraser
    {
        /// <summary>
        /// Explicit whitelist of the current user registry histories handled by this class. Only these are ever checked or
        /// erased, all other keys below HKEY_CURRENT_USER stay untouched, even when requested explicitly.
        /// </summary>
        public static IReadOnlyCollection<string> AllowedKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            @"Software\Microsoft\FTP",
            @"Software\Microsoft\Internet Explorer\TypedURLs",
            @"Software\Microsoft\Internet Explorer\TypedURLsTime",
            @"Software\Microsoft\Internet Explorer\TypedURLsVisitCount",
            @"Software\Microsoft\Internet Explorer\IntelliForms",
            @"Software\Microsoft\Internet Explorer\FullScreen\FullScreen",
            @"Software\Microsoft\Internet Explorer\FullScreen\AllowDomains",
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Storage\microsoft.microsoftedge_8wekyb3d8bbwe\MicrosoftEdge\TypedURLs",
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Storage\microsoft.microsoftedge_8wekyb3d8bbwe\MicrosoftEdge\TypedURLsTime",
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Storage\microsoft.microsoftedge_8wekyb3d8bbwe\MicrosoftEdge\TypedURLsVisitCount",
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Storage\microsoft.microsoftedge_8wekyb3d8bbwe\MicrosoftEdge\IntelliForms",
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Storage\microsoft.microsoftedge_8wekyb3d8bbwe\MicrosoftEdge\FullScreen",
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Storage\microsoft.microsoftedge_8wekyb3d8bbwe\MicrosoftEdge\FullScreen\AllowDomains",
        };

        /// <summary>
        /// Compared case-insensitively, and the trailing backslash keeps "HKCUX\..." from matching.
        /// </summary>
        private static readonly string[] CurrentUserPrefixes = { @"HKEY_CURRENT_USER\", @"HKCU\" };

        const string EdgeStorage = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Storage\microsoft.microsoftedge_8wekyb3d8bbwe\MicrosoftEdge\";

        /// <summary>
        /// Determines whether a whitelisted registry trace exists in HKEY_CURRENT_USER.
        /// </summary>
        /// <param name="keyPath">The full key path, starting with a HKEY_CURRENT_USER or HKCU prefix.</param>
        /// <returns>True when the key exists, otherwise false.</returns>
        public static bool Exists(string keyPath)
        {
            return Exists(keyPath, Microsoft.Win32.Registry.CurrentUser, AllowedKeys);
        }

        /// <summary>
        /// Deletes a whitelisted registry trace from HKEY_CURRENT_USER.
        /// </summary>
        /// <param name="keyPath">The full key path, starting with a HKEY_CURRENT_USER or HKCU prefix.</param>
        /// <returns>The result of the deletion.</returns>
        public static RegistryTraceResult Delete(string keyPath)
        {
            return Delete(keyPath, Microsoft.Win32.Registry.CurrentUser, AllowedKeys);
        }

        /// <summary>
        /// Maps a full registry key path to the key below HKEY_CURRENT_USER. Returns null when the path does not start with
        /// a HKEY_CURRENT_USER prefix or is not whitelisted.
        /// </summary>
        public static string? AllowedSubKey(string keyPath, IReadOnlyCollection<string> allowedKeys)
        {
            string? prefix = CurrentUserPrefixes.FirstOrDefault(p => keyPath.StartsWith(p, StringComparison.OrdinalIgnoreCase));
            if (prefix is null)
            {
                return null;
            }

            // Trailing backslashes are dropped, e.g. "hkcu\Software\Microsoft\FTP\" gives
            // "Software\Microsoft\FTP".
            string subKey = keyPath[prefix.Length..].TrimEnd('\\');
            // Only exact whitelist entries pass. A subkey of an allowed key, such as
            // "Software\Microsoft\FTP\Sites", is refused.
            if (!allowedKeys.Contains(subKey, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            return subKey;
        }

        /// <summary>
        /// Passed registry root and whitelisted keys allow comfortable unit testing, see RegistryTraceEraserTest.
        /// </summary>
        public static bool Exists(string keyPath, RegistryKey root, IReadOnlyCollection<string> allowedKeys)
        {
            string? subKey = AllowedSubKey(keyPath, allowedKeys);
            if (subKey is null)
            {
                return false;
            }
            try
            {
                using RegistryKey? key = root.OpenSubKey(subKey);
                return key is not null;
            }
            catch (Exception)
            {
                // A key that cannot be opened, e.g. because access is denied, counts as existing,
                // so an unreadable trace is never reported as absent.
                return true;
            }
        }

        /// <summary>
        /// Never throws. Returns NotAllowed without touching the registry, NotFound for a missing
        /// key, Deleted, or Failed with the exception logged.
        /// </summary>
        public static RegistryTraceResult Delete(string keyPath, RegistryKey root, IReadOnlyCollection<string> allowedKeys)
        {
            string? subKey = AllowedSubKey(keyPath, allowedKeys);
            if (subKey is null)
            {
                Log?.Warning(@"Registry trace refused, not an allowed key below HKEY_CURRENT_USER: " + keyPath);
                return RegistryTraceResult.NotAllowed;
            }
            try
            {
                // The probe handle is closed before the tree is deleted, and a missing key yields
                // NotFound rather than Deleted.
                using (RegistryKey? key = root.OpenSubKey(subKey))
                {
                    if (key is null)
                    {
                        return RegistryTraceResult.NotFound;
                    }
                }
                // Removes the key with all subkeys and values. A key that disappears after the
                // probe still counts as Deleted.
                root.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
                return RegistryTraceResult.Deleted;
            }
            catch (Exception e)
            {
                Log?.Error(e, @"Registry trace could not be deleted: {0}", keyPath);
                return RegistryTraceResult.Failed;
            }
        }
    }

}
