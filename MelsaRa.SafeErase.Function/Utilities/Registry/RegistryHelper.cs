/*
 * Locates an installed application's folder and version in the Windows registry and reports
 * whether that version falls within a supported major-version range. One path reads the App Paths
 * registrations by executable name. The other searches the uninstall registrations, supplied as
 * cached product lists by UninstallRegistry, by display name and publisher. Both read the machine
 * hive before the user hive, add the WoW6432Node views on 64-bit systems, and stop reading further
 * views once a usable answer is found. Failures are absorbed, so callers always get defined out
 * values.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Browser.WebCache;

namespace MelsaRa.SafeErase.Function.Utilities.Registry
{
    public class RegistryHelper
    {
        /// <summary>
        /// Reads App Paths in the order HKLM, HKLM WoW6432Node, HKCU, HKCU WoW6432Node, the
        /// WoW6432Node views only on 64-bit systems; each later view is read only while the folder
        /// found so far is empty.
        /// </summary>
        public static void RetrieveAppInfosViaExecutableName(string executableName, MajorVersionRange supportedMajorVersions, out string installLocation, out Version installedVersion, out bool versionIsSupported)
        {
            installLocation = string.Empty;
            versionIsSupported = false;
            installedVersion = null;

            try
            {
                string appPathsHklm = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
                string appPathsHklmWow64 = @"SOFTWARE\WoW6432Node\Microsoft\Windows\CurrentVersion\App Paths";
                RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(appPathsHklm);
                installLocation = GetProgramPathFromAppRegistryPath(rk, executableName);
                if (Environment.Is64BitOperatingSystem)
                {
                    if (string.IsNullOrEmpty(installLocation))
                    {
                        installLocation = GetProgramPathFromAppRegistryPath(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(appPathsHklmWow64), executableName);
                    }
                }
                // The same relative path is opened below HKEY_CURRENT_USER to find per-user
                // registrations.
                if (string.IsNullOrEmpty(installLocation))
                {
                    rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(appPathsHklm);
                    installLocation = GetProgramPathFromAppRegistryPath(rk, executableName);
                }

                if (Environment.Is64BitOperatingSystem)
                {
                    if (string.IsNullOrEmpty(installLocation))
                    {
                        rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(appPathsHklmWow64);
                        installLocation = GetProgramPathFromAppRegistryPath(rk, executableName);
                    }
                }

                // The version is not read from the App Paths entry but from
                // IEHelper.RetrieveIEVersion, and is then checked against the range.
                installedVersion = IEHelper.RetrieveIEVersion();
                versionIsSupported = supportedMajorVersions.Contains(installedVersion);
            }
            catch (Exception e)
            {
                // Log may be null, in which case nothing is recorded; installLocation keeps any
                // value found before the exception.
                Log?.Error(e, "Failed to retrieve app info for " + executableName);
            }
        }

        /// <summary>
        /// Returns the Path value of the subkey named like the executable, ignoring case, with
        /// leading and trailing semicolons removed, e.g. "C:\App;" becomes "C:\App". A null key or
        /// no usable match yields an empty string, and an exception on one subkey skips just that
        /// subkey.
        /// </summary>
        private static string GetProgramPathFromAppRegistryPath(RegistryKey rk, string executableNameToSearch)
        {
            if (rk != null)
            {
                foreach (string s in rk.GetSubKeyNames())
                {
                    try
                    {
                        if (s.Equals(executableNameToSearch, StringComparison.InvariantCultureIgnoreCase))
                        {
                            RegistryKey rkSub = rk.OpenSubKey(s);
                            if (rkSub != null)
                            {
                                string str = rkSub.GetValue("Path")?.ToString();
                                if (str != null && !string.IsNullOrEmpty(str))
                                {
                                    str = str.Trim(';');

                                    return str;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Searches the uninstall registrations in the order HKLM, HKLM WoW6432Node, HKCU, HKCU
        /// WoW6432Node, the WoW6432Node views only on 64-bit systems; a later view is read only
        /// while no folder is known or the version found is unsupported.
        /// </summary>
        public static void RetrieveProductInstallPathFromRegistry(string productName, MajorVersionRange supportedMajorVersions, string publisher, out string installLocation, out Version installedVersion, out bool versionIsSupported, UninstallRegistry uninstallRegistry = null)
        {
            installLocation = string.Empty;
            versionIsSupported = false;
            installedVersion = null;

            // A new instance reads its product lists afresh, while a passed instance reuses the
            // lists it has already read for each hive.
            if (uninstallRegistry is null)
            {
                uninstallRegistry = new UninstallRegistry();
            }

            try
            {
                // Search in HKLM
                GetProgramInfosFromProducts(uninstallRegistry.GetProducts(UninstallHive.LocalMachine), productName, supportedMajorVersions, publisher, out installLocation, out installedVersion, out versionIsSupported);

                string tmpInstallLocation;
                Version tmpVersion;
                bool tmpVersionIsSupported;

                // A supported hit in a later view replaces the folder, while an unsupported hit
                // only fills a folder that is still empty.
                if (Environment.Is64BitOperatingSystem && (string.IsNullOrEmpty(installLocation) || !versionIsSupported))
                {
                    // Search in HKLM - WOW64
                    GetProgramInfosFromProducts(uninstallRegistry.GetProducts(UninstallHive.LocalMachineWow), productName, supportedMajorVersions, publisher, out tmpInstallLocation, out tmpVersion, out tmpVersionIsSupported);
                    if (tmpVersionIsSupported)
                    {
                        installLocation = tmpInstallLocation;
                        versionIsSupported = true;
                    }
                    else if (string.IsNullOrEmpty(installLocation) && !string.IsNullOrEmpty(tmpInstallLocation))
                    {
                        installLocation = tmpInstallLocation;
                    }

                    // Any version with a major part above zero replaces installedVersion, even an
                    // unsupported one, so version and folder may come from different views.
                    // Example: HKLM yields 90.0 in C:\A, unsupported; WoW6432Node yields 80.0 in
                    // C:\B, also unsupported; the result is C:\A, version 80.0, versionIsSupported
                    // false.
                    if (tmpVersion != null && tmpVersion.Major > 0)
                        installedVersion = tmpVersion;
                }

                if (string.IsNullOrEmpty(installLocation) || !versionIsSupported)
                {
                    // Search in CurrentUser
                    GetProgramInfosFromProducts(uninstallRegistry.GetProducts(UninstallHive.CurrentUser), productName, supportedMajorVersions, publisher, out tmpInstallLocation, out tmpVersion, out tmpVersionIsSupported);
                    if (tmpVersionIsSupported)
                    {
                        installLocation = tmpInstallLocation;
                        versionIsSupported = true;
                    }
                    else if (string.IsNullOrEmpty(installLocation) && !string.IsNullOrEmpty(tmpInstallLocation))
                    {
                        installLocation = tmpInstallLocation;
                    }
                    if (tmpVersion != null && tmpVersion.Major > 0)
                        installedVersion = tmpVersion;
                }

                if (Environment.Is64BitOperatingSystem)
                {
                    if (string.IsNullOrEmpty(installLocation) || !versionIsSupported)
                    {
                        // Search in CurrentUser - WOW64
                        GetProgramInfosFromProducts(uninstallRegistry.GetProducts(UninstallHive.CurrentUserWow), productName, supportedMajorVersions, publisher, out tmpInstallLocation, out tmpVersion, out tmpVersionIsSupported);
                        if (tmpVersionIsSupported)
                        {
                            installLocation = tmpInstallLocation;
                            versionIsSupported = true;
                        }
                        else if (string.IsNullOrEmpty(installLocation) && !string.IsNullOrEmpty(tmpInstallLocation))
                        {
                            installLocation = tmpInstallLocation;
                        }

                        if (tmpVersion != null && tmpVersion.Major > 0)
                            installedVersion = tmpVersion;
                    }
                }
            }
            catch
            {
                // no exceptions should be thrown
            }
        }

        /// <summary>
        /// Scans products in list order. Each match overwrites folder and version, and the scan
        /// stops at the first supported version, so with no supported match the outputs describe
        /// the last match, and with no match they stay empty, null and false.
        /// </summary>
        private static void GetProgramInfosFromProducts(IReadOnlyList<UninstallRegistry.Product> products, string productNameToSearch, MajorVersionRange supportedMajorVersions, string publisherToSearch, out string installLocation, out Version installedVersion, out bool versionIsSupported)
        {
            installLocation = string.Empty;
            versionIsSupported = false;
            installedVersion = null;

            // A percent sign anywhere switches to substring matching with every percent sign
            // removed, e.g. "%Chrome%" matches any display name containing "Chrome"; otherwise the
            // display name must be exactly equal.
            bool requiresContainsInputString = productNameToSearch.Contains("%");
            string productNameWithoutContains = productNameToSearch.Replace("%", "");

            foreach (UninstallRegistry.Product product in products)
            {
                bool productNameMatched = !requiresContainsInputString && product.DisplayName == productNameToSearch;
                bool productNameContained = requiresContainsInputString && (product.DisplayName?.Contains(productNameWithoutContains) ?? false);
                // The publisher must contain the searched text, so a product with no publisher or
                // no display name never matches.
                if ((productNameMatched || productNameContained) && (product.Publisher?.Contains(publisherToSearch) ?? false))
                {
                    installedVersion = product.Version;
                    installLocation = product.InstallLocation;

                    if (supportedMajorVersions.Contains(installedVersion))
                    {
                        versionIsSupported = true;
                        return;
                    }
                }
            }
        }
    }
}
