/*
 * Reads a Firefox profiles.ini file, turns its profile entries into folder paths, and expands path
 * templates with profile placeholders into one path per profile. ReadProfiles parses the INI lines
 * into (path, isRelative) pairs. The roaming variant anchors relative entries at the folder that
 * holds the INI file, and the local variant anchors them under the local application data Mozilla
 * folder. GetProfileFolders expands catalog tags in the INI path, reads the file once and bundles
 * both lists into a ProfileFolders record for ReplaceFirefoxProfilePath. A missing INI file gives
 * empty lists instead of an error.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Browser.Firefox;

public class FirefoxProfileDiscovery
{
    /// <summary>
    /// Placeholder tokens searched for in catalog paths: the first is replaced with each roaming
    /// profile folder, the second with each local one.
    /// </summary>
    public const string FirefoxProfilePath = "%FIREFOXPROFILE%";
    public const string FirefoxLocalProfilePath = "%FIREFOXLOCALPROFILE%";

    /// <summary>
    /// Returns an empty array when the file does not exist. Otherwise each relative profile entry
    /// is placed under local application data, and each absolute entry stays as written.
    /// </summary>
    public static string[] GetLocalProfilePathFolders(string pathToIniFileWithProfiles)
    {
        if (!File.Exists(pathToIniFileWithProfiles))
        {
            return [];
        }
        return GetLocalProfilePathFolders(File.ReadAllLines(pathToIniFileWithProfiles));
    }

    /// <summary>
    /// Parses INI lines section by section. The current section's state (inProfile, path,
    /// isRelative) is flushed by Commit when the next header appears and once more after the last
    /// line, so the final section is kept. Only sections whose header starts with "[Profile", in
    /// any case, contribute. A section without a Path key adds nothing, and a repeated Path key
    /// keeps its last value.
    /// </summary>
    internal static List<(string Path, bool IsRelative)> ReadProfiles(string[] fileContents)
    {
        var profiles = new List<(string Path, bool IsRelative)>();

        bool inProfile = false;
        string? path = null;
        bool isRelative = false;

        foreach (string rawLine in fileContents)
        {
            string line = rawLine.Trim();

            // A header ends the previous section, so Commit must run before the state is reset for
            // the new one.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                Commit();

                inProfile = line.StartsWith("[Profile", StringComparison.OrdinalIgnoreCase);
                path = null;
                isRelative = false;

                continue;
            }

            int equalsIndex = line.IndexOf('=');
            // Skips lines before any profile section, lines without '=', and lines that start with
            // '=' (empty key).
            if (!inProfile || equalsIndex <= 0)
            {
                continue;
            }

            string key = line[..equalsIndex].Trim();
            string value = line[(equalsIndex + 1)..].Trim();

            if (key.Equals("Path", StringComparison.OrdinalIgnoreCase))
            {
                path = value;
                continue;
            }

            if (key.Equals("IsRelative", StringComparison.OrdinalIgnoreCase))
            {
                // Only the exact value "1" marks a path as relative; "0", "true" or anything else
                // counts as absolute.
                isRelative = value == "1";
            }
        }

        Commit();
        return profiles;

        void Commit()
        {
            if (!inProfile || string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // Forward slashes become backslashes, so "Profiles/ab.default" becomes
            // "Profiles\ab.default" and the ".." split below sees one kind of separator.
            var normalized = path.Trim().Replace('/', '\\');

            // A relative entry must not be rooted and must not contain a ".." segment, so
            // combining it with a base folder cannot replace or leave that base. An absolute entry
            // must be fully qualified: "C:\ff" passes, but "\ff" and "C:ff" do not. Entries that
            // fail are dropped without notice.
            bool isAcceptable = isRelative
                ? !Path.IsPathRooted(normalized) &&
                  Array.IndexOf(normalized.Split('\\'), "..") < 0
                : Path.IsPathFullyQualified(normalized);

            if (!isAcceptable)
            {
                return;
            }

            profiles.Add((normalized, isRelative));
        }
    }

    private static string[] GetLocalProfilePathFolders(string[] fileContents)
    {
        var list = new List<string>();

        foreach ((string profilePath, bool isRelative) in ReadProfiles(fileContents))
        {
            // relative to local app data
            if (isRelative)
            {
                string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                string firefoxLocalRoot = System.IO.Path.Combine(appData, "Mozilla\\FireFox");
                list.Add(System.IO.Path.Combine(firefoxLocalRoot, profilePath));
                continue;
            }
            list.Add(profilePath);
        }
        return list.ToArray();
    }

    public static string[] GetRoamingProfilePathFolders(string pathToIniFileWithProfiles)
    {
        if (!File.Exists(pathToIniFileWithProfiles))
        {
            return [];
        }
        return GetRoamingProfilePathFolders(File.ReadAllLines(pathToIniFileWithProfiles), pathToIniFileWithProfiles);
    }

    private static string[] GetRoamingProfilePathFolders(string[] fileContents, string pathToIniFileWithProfiles)
    {
        var list = new List<string>();
        // Relative entries resolve next to the INI file itself, wherever that file lives.
        var profilesRoot = Path.GetDirectoryName(pathToIniFileWithProfiles)!;

        foreach ((string profilePath, bool isRelative) in ReadProfiles(fileContents))
        {
            // "The profile lives under the same directory that contains profiles.ini. Do not assume appdata roaming\Mozilla\Firefox."
            // https://support.mozilla.org/en-US/questions/1093398
            if (isRelative)
            {
                list.Add(System.IO.Path.Combine(profilesRoot, profilePath));
                continue;
            }
            list.Add(profilePath);
        }
        return list.ToArray();
    }

    internal static bool ContainsProfilePath(string path)
    {
        return path.Contains(FirefoxProfilePath) || path.Contains(FirefoxLocalProfilePath);
    }

    /// <summary>
    /// Catalog tags in the incoming path are expanded first, so callers may pass a template path.
    /// The file is then read once, and its lines are shared by the roaming and local parsers.
    /// </summary>
    internal static ProfileFolders GetProfileFolders(string pathToIniFileWithProfiles)
    {
        // Replace the known xml tags with their real paths
        foreach (var (xmlTag, realTag) in XmlPrograms.BasicKnownXmlTags)
        {
            if (pathToIniFileWithProfiles?.Contains(xmlTag) == true)
            {
                pathToIniFileWithProfiles = pathToIniFileWithProfiles.Replace(xmlTag, realTag);
            }
        }

        if (!File.Exists(pathToIniFileWithProfiles))
        {
            return new([], []);
        }

        // read entire file content once
        string[] fileContent = System.IO.File.ReadAllLines(pathToIniFileWithProfiles);
        return new(
            GetRoamingProfilePathFolders(fileContent, pathToIniFileWithProfiles),
            GetLocalProfilePathFolders(fileContent)
        );
    }

    internal sealed record ProfileFolders(string[] Roaming, string[] Local);

    /// <summary>
    /// A string with neither placeholder comes back unchanged as a one-element array. Otherwise one
    /// path is produced per profile: with two roaming profiles, "%FIREFOXPROFILE%\x.db" yields two
    /// paths. With no profiles the result is empty, so the template produces nothing.
    /// </summary>
    internal static string[] ReplaceFirefoxProfilePath(ProfileFolders profileFolders, string whereToReplace)
    {
        if (!ContainsProfilePath(whereToReplace))
        {
            return [whereToReplace];
        }
        List<string> profiledFolders = [];
        foreach (string profile in profileFolders.Roaming)
        {
            if (whereToReplace.Contains(FirefoxProfilePath))
            {
                profiledFolders.Add(whereToReplace.Replace(FirefoxProfilePath, profile));
            }
        }
        foreach (string profile in profileFolders.Local)
        {
            if (whereToReplace.Contains(FirefoxLocalProfilePath))
            {
                profiledFolders.Add(whereToReplace.Replace(FirefoxLocalProfilePath, profile));
            }
        }
        return profiledFolders.ToArray();
    }
}
