/*
 * Works out where a browser is installed, which version it has, whether that version is in a
 * supported major-version range, and what name to show for it. GetProgramInstallationFolder picks
 * one of three lookups by executable name: a fixed system-app folder with its manifest, a registry
 * lookup by executable name, or an uninstall-registry lookup by publisher. Results come back only
 * through out parameters, and early returns leave the "not found" defaults in place.
 * GetBrowserDisplayName picks a text from BrowserTexts, falling back to the caller's program name,
 * and FormatBrowserName adds the version to it through the configured templates.
 */
using System.Xml.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Utilities.Registry;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Browser.Services;

public class BrowserDiscoveryService
{
    /// <summary>
    /// Lazy, so ntdll.dll's file version is read once per process and only when the first
    /// GetProgramInstallationFolder call matches BrowserMicrosoftEdgeExecutable.
    /// </summary>
    private static readonly Lazy<int> WindowsMajorVersion = new(() => FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "ntdll.dll")).ProductMajorPart);

    public static void GetProgramInstallationFolder(string name, string executableName, MajorVersionRange supportedMajorVersions, string uninstallRegistryPublisher, out string installLocation, out Version installedVersion, out bool versionIsSupported, UninstallRegistry? uninstallRegistry = null)
    {
        // Out parameters must be assigned before any return; callers treat an empty location, null
        // version and false as "not installed".
        installLocation = string.Empty;
        versionIsSupported = false;
        installedVersion = null;
        ServiceInterface.WriteToLog("GetProgramInstallationFolder");
        // The match is a case-insensitive substring test, so a full path or decorated name
        // containing the constant also takes this branch; this check runs before every other one.
        if (executableName.Contains(GlobalsBrowser.BrowserMicrosoftEdgeExecutable, StringComparison.CurrentCultureIgnoreCase))
        {
            if (File.Exists(@"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\MICROSOFTEDGE.EXE"))
            {
                ServiceInterface.WriteToLog(@"File.Exists(MICROSOFTEDGE.EXE)");
            }

            if (File.Exists(@"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AppxManifest.xml"))
            {
                ServiceInterface.WriteToLog(@"File.Exists(AppxManifest.xml)");
            }
            // The manifest is read only when the product major version of ntdll.dll is exactly 10
            // and both files exist; otherwise the defaults are returned.
            var hasEdge = WindowsMajorVersion.Value == 10 && File.Exists(@"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\MICROSOFTEDGE.EXE") && File.Exists(@"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AppxManifest.xml");
            if (!hasEdge)
            {
                return;
            }

            installedVersion = new Version(XElement.Parse(XElement.Parse(File.ReadAllText((@"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AppxManifest.xml"))).FirstNode.ToString()).Attributes().First(q => q.Name == "Version").Value);

            ServiceInterface.WriteToLog("installedVersion = " + installedVersion?.ToString());
            installLocation = @"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe";

            // The install location is set before this range check, so a found but unsupported
            // version still reports where it lives.
            if (supportedMajorVersions.Contains(installedVersion))
            {
                versionIsSupported = true;
                ServiceInterface.WriteToLog("versionIsSupported");
            }

            return;
        }

        if (executableName.Contains(GlobalsBrowser.BrowserInternetExplorerExecutable, StringComparison.CurrentCultureIgnoreCase))
        {
            // This lookup uses the executable name rather than a publisher, and the optional
            // uninstallRegistry argument is not passed on.
            RegistryHelper.RetrieveAppInfosViaExecutableName(GlobalsBrowser.BrowserInternetExplorerExecutable, supportedMajorVersions, out installLocation, out installedVersion, out versionIsSupported);
            return;
        }

        // With no publisher there is nothing to search the uninstall entries for, so the defaults
        // stand.
        if (string.IsNullOrEmpty(uninstallRegistryPublisher))
        {
            return;
        }

        RegistryHelper.RetrieveProductInstallPathFromRegistry(name, supportedMajorVersions, uninstallRegistryPublisher, out installLocation, out installedVersion, out versionIsSupported, uninstallRegistry);
    }

    /// <summary>
    /// Branches are checked in order and the first match wins. The beta branch also requires the
    /// upper-cased install location to contain BrowserBetaTag; a null location makes "?." yield
    /// null, "== true" fails, and the name falls through to the next check.
    /// </summary>
    public static string? GetBrowserDisplayName(string executableName, string? programDisplayName, Version? installedVersion, string? installLocation, string? existingName = null)
    {
        if (executableName.Contains(GlobalsBrowser.BrowserMicrosoftEdgeExecutable, StringComparison.CurrentCultureIgnoreCase))
        {
            return FormatBrowserName(BrowserTexts.BrowserEdgeName ?? programDisplayName, installedVersion, existingName);
        }

        if (executableName.Contains(GlobalsBrowser.BrowserInternetExplorerExecutable, StringComparison.CurrentCultureIgnoreCase))
        {
            return FormatBrowserName(BrowserTexts.BrowserInternetExplorerName ?? programDisplayName, installedVersion, existingName);
        }

        if (executableName.Contains(GlobalsBrowser.BrowserMicrosoftEdgeBetaExecutable, StringComparison.CurrentCultureIgnoreCase) && installLocation?.ToUpper().Contains(GlobalsBrowser.BrowserBetaTag) == true)
        {
            return FormatBrowserName(BrowserTexts.BrowserEdgeBetaName ?? programDisplayName, installedVersion, existingName);
        }

        if (executableName.Contains(GlobalsBrowser.BrowserGoogleChromeBetaExecutable, StringComparison.CurrentCultureIgnoreCase))
        {
            return FormatBrowserName(BrowserTexts.BrowserChromeBetaName ?? programDisplayName, installedVersion, existingName);
        }

        return FormatBrowserName(programDisplayName, installedVersion, existingName);
    }

    /// <summary>
    /// If either the name or BrowserNameVersionTemplate is null, the result is a non-empty
    /// existingName, else the name, else "". Otherwise {0} is the name and {1} the version, and a
    /// null version formats as empty. With existingName set and an add template present, the new
    /// text is appended. For example, templates "{0} {1}" and "{0}, {1}" with existing "A 1.0",
    /// name "B" and version 2.0 give "A 1.0, B 2.0".
    /// </summary>
    private static string? FormatBrowserName(string? browserName, Version? version, string? existingName) => browserName == null || BrowserTexts.BrowserNameVersionTemplate == null
        ? (string.IsNullOrEmpty(existingName) ? browserName : existingName) ?? string.Empty
        : string.IsNullOrEmpty(existingName)
            ? string.Format(BrowserTexts.BrowserNameVersionTemplate, browserName, version)
            : BrowserTexts.BrowserNameVersionAddTemplate == null
                ? string.Format(BrowserTexts.BrowserNameVersionTemplate, browserName, version)
                : string.Format(BrowserTexts.BrowserNameVersionAddTemplate, existingName, string.Format(BrowserTexts.BrowserNameVersionTemplate, browserName, version));

    public static void CheckBrowserInProgramFiles(string executableName, out bool isInProgramFiles, out bool isInProgramFilesx86)
    {
        if (executableName.Contains("CHROME", StringComparison.CurrentCultureIgnoreCase))
        {
            var programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Google";
            var chromePath = programFilesPath + @"\Chrome Beta"; ;
            isInProgramFiles = chromePath.Contains(programFilesPath, StringComparison.CurrentCultureIgnoreCase);

            var programFilesx86Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Google";
            var chromex86Path = programFilesx86Path + @"\Chrome Beta";
            isInProgramFilesx86 = chromex86Path.Contains(programFilesx86Path, StringComparison.CurrentCultureIgnoreCase);
        }
        else
        {
            var programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Microsoft";
            var edgePath = programFilesPath + @"\Edge Beta"; ;
            isInProgramFiles = edgePath.Contains(programFilesPath, StringComparison.CurrentCultureIgnoreCase);

            var programFilesx86Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Microsoft";
            var edgex86Path = programFilesx86Path + @"\Edge Beta";
            isInProgramFilesx86 = edgex86Path.Contains(programFilesx86Path, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
