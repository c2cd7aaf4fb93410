using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Browser;

public static class BrowserProfiles
{
    /// <summary>
    /// Firefox profiles.ini path of the program, or <c>null</c> when its
    /// additional config file is not a profiles.ini.
    /// Known XML tags such as <c>%APPDATA%</c> are expanded
    /// case-insensitively.
    /// </summary>
    public static string? ProfilesIniPath(XmlProgram program,
        IReadOnlyDictionary<string, string>? knownXmlTags = null)
    {
        var profilesIni = program.AdditionalConfigFile;
        if (string.IsNullOrEmpty(profilesIni) ||
            !string.Equals(Path.GetFileName(profilesIni), "profiles.ini", StringComparison.OrdinalIgnoreCase))
            return null;
        foreach (var (tag, value) in
                 knownXmlTags ?? XmlPrograms.BasicKnownXmlTags)
            profilesIni = profilesIni.Replace(tag, value, StringComparison.OrdinalIgnoreCase);

        return profilesIni;
    }

    /// <summary>
    /// Firefox profiles.ini path in the roaming application data folder.
    /// </summary>
    public static string FirefoxProfilesIni => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox\profiles.ini");

    /// <summary>
    /// Path of the Local State file of a Chromium browser, which holds the
    /// browser's profile list: directly in the data folder for the Opera
    /// layout, otherwise in its "User Data" subfolder; <c>null</c> when the
    /// catalog gives no data folder.
    /// </summary>
    public static string? LocalStatePath(XmlProgram program,
        IReadOnlyDictionary<string, string>? knownXmlTags = null)
    {
        var folder = program.DataFolders.FirstOrDefault();
        if (string.IsNullOrEmpty(folder))
            return null;
        foreach (var (tag, value) in
                 knownXmlTags ?? XmlPrograms.BasicKnownXmlTags)
            folder = folder.Replace(tag, value);

        return program.ProfileLayout == XmlProfileLayout.Opera
            ? Path.Combine(folder, "Local State")
            : Path.Combine(folder, "User Data", "Local State");
    }

    /// <summary>
    /// Number of profiles of a browser program: Chromium profiles are
    /// <c>Local State</c> entries, Firefox profiles the <c>[ProfileN]</c>
    /// sections -- or <c>null</c> when the browser's profile list cannot be
    /// read.
    /// </summary>
    public static int? CountProfilesOf(string key)
    {
        var program = XmlPrograms.GetProgram(key);
        if (program is null)
            return null;
        var localState = LocalStatePath(program);
        var chromiumCount = localState is null ? null : CountChromiumProfiles(localState);
        if (chromiumCount is not null)
            return chromiumCount;
        var profilesIni = ProfilesIniPath(program);
        return profilesIni is null ? null : CountFirefoxProfiles(profilesIni);
    }

    /// <summary>
    /// Number of profiles of a Chromium Local State file: the entries of
    /// its <c>profile.info_cache</c> object. <c>null</c> when the file is
    /// missing or unreadable.
    /// </summary>
    public static int? CountChromiumProfiles(string localStatePath)
    {
        try
        {
            if (!File.Exists(localStatePath))
                return null;
            // The browser may keep the file open for writing
            using var stream = new FileStream(localStatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var document = JsonDocument.Parse(stream);
            if (document.RootElement.TryGetProperty("profile", out var profile) &&
                profile.TryGetProperty("info_cache", out var infoCache) &&
                infoCache.ValueKind == JsonValueKind.Object)
                return infoCache.EnumerateObject().Count();
        }
        catch (Exception e)
        {
            CommonUtilities.LogException(e);
        }
        return null;
    }

    /// <summary>
    /// Number of profiles of a Firefox profiles.ini: its <c>[ProfileN]</c>
    /// section headers. <c>null</c> when the file is missing or unreadable.
    /// </summary>
    public static int? CountFirefoxProfiles(string profilesIniPath)
    {
        try
        {
            if (!File.Exists(profilesIniPath))
                return null;
            return File.ReadAllLines(profilesIniPath)
                .Count(line => Regex.IsMatch(line.Trim(), @"^\[Profile\d+\]$", RegexOptions.IgnoreCase));
        }
        catch (Exception e)
        {
            CommonUtilities.LogException(e);
        }
        return null;
    }
}
