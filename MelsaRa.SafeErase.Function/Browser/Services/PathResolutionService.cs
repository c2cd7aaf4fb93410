/*
 * Expands configuration path templates with %TAG% placeholders into concrete paths that exist on
 * disk. ReplaceKnownXMLTags first has GetAllBaseFolder expand the composite tags recursively into
 * one or more base paths. It then replaces the known folder tags, the install path and any Firefox
 * profile placeholder. Wildcard entries are then matched against the file system through
 * GetDirectories or GetFilePaths, and file and folder results are filtered by DerivedTargetGuard.
 * The bool constructor turns on per-instance caches of directory listings and profile lookups, so
 * reusing one instance across many templates avoids listing the same folders again.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Browser.Firefox;
using MelsaRa.SafeErase.Function.Utilities.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Browser.Services;

public class PathResolutionService
{
    public const string ChromiumProfileTag = "%CHROMIUMPROFILE%";
    public const string BrowserDataTag = "%BROWSERDATA%";
    public const string BrowserProfileTag = "%BROWSERPROFILE%";

    /// <summary>
    /// Maps each tag to a folder, substituted by plain string replacement. The default keys are
    /// each delimited by percent signs, so none is a substring of another and the order of
    /// replacement does not change the result.
    /// </summary>
    private readonly Dictionary<string, string> _knownXMLTags;
    /// <summary>
    /// Null when caching is off. Each key is the folder, Path.PathSeparator and the pattern; a null
    /// value records a folder that was missing.
    /// </summary>
    private readonly Dictionary<string, string[]>? _subfolders;
    private readonly Dictionary<string, FirefoxProfileDiscovery.ProfileFolders>? _firefoxProfileFolders;

    public PathResolutionService()
    {
        // If a lookup yields nothing, the tag is replaced with "": %LOCALAPPDATALOW% comes from
        // GetLocalLow and %USERPROFILE% from the environment variable.
        _knownXMLTags = new Dictionary<string, string>
        {
            { "%COOKIES%", Environment.GetFolderPath(Environment.SpecialFolder.Cookies) },
            { "%FAVORITES%", Environment.GetFolderPath(Environment.SpecialFolder.Favorites) },
            { "%INTERNETCACHE%", Environment.GetFolderPath(Environment.SpecialFolder.InternetCache) },
            { "%HISTORY%", Environment.GetFolderPath(Environment.SpecialFolder.History) },
            { "%APPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) },
            { "%LOCALAPPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) },
            { "%LOCALAPPDATALOW%", GetLocalLow() },
            { "%USERPROFILE%", Environment.GetEnvironmentVariable("USERPROFILE") ?? string.Empty }
        };
    }

    /// <summary>
    /// The dictionary is used as given, so the caller decides which tags are replaced; both caches
    /// stay off.
    /// </summary>
    public PathResolutionService(Dictionary<string, string> knownXmlTags)
    {
        this._knownXMLTags = knownXmlTags;
    }

    /// <summary>
    /// Chains to the parameterless constructor so the default tags are filled before the caches are
    /// created.
    /// </summary>
    public PathResolutionService(bool cacheLookups)
        : this()
    {
        if (cacheLookups)
        {
            _subfolders = new Dictionary<string, string[]>(StringComparer.Ordinal);
            _firefoxProfileFolders = new Dictionary<string, FirefoxProfileDiscovery.ProfileFolders>(StringComparer.Ordinal);
        }
    }

    public List<string> ReplaceKnownXMLTags(string toParse, XmlFileSystemObjectType targetType, string programInstallationPath, string additionalConfigFilePath, XmlProgram? program = null)
    {
        var replacedPath = new List<string>();
        foreach (var basePath in GetAllBaseFolder(toParse, program))
        {
            var path = basePath;
            foreach (var key in _knownXMLTags.Keys)
            {
                if (path.Contains(key))
                {
                    path = path.Replace(key, _knownXMLTags[key]);
                }
            }

            // A template needing the install path when none is known throws
            // DirectoryNotFoundException here, which drops only this base path.
            try
            {
                path = ReplaceProgramInstallationPath(path, programInstallationPath);
            }
            catch (DirectoryNotFoundException)
            {
                continue;
            }

            try
            {
                // A profile placeholder can turn one path into several. Any failure is logged and
                // skips this base path, but the entries already added from earlier base paths are
                // kept.
                var layoutPaths = FirefoxProfileDiscovery.ContainsProfilePath(path)
                    ? FirefoxProfileDiscovery.ReplaceFirefoxProfilePath(GetFirefoxProfileFolders(additionalConfigFilePath), path)
                    : [path];

                replacedPath.AddRange(layoutPaths);
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                continue;
            }

            // Each pass removes one wildcard entry and appends its matches, repeating until no
            // wildcard entry is left. Matches are real file or folder names, and Windows names
            // cannot contain '*' or '?'. For any target type other than File or Folder, a wildcard
            // entry is removed and nothing replaces it.
            while (replacedPath.FindIndex(FindByAsteriskOrQuestionMark) > -1)
            {
                var wildcardIndex = replacedPath.FindIndex(FindByAsteriskOrQuestionMark);
                var wildcardPath = replacedPath[wildcardIndex];
                replacedPath.RemoveAt(wildcardIndex);
                try
                {
                    switch (targetType)
                    {
                        case XmlFileSystemObjectType.File:
                            replacedPath.AddRange(GetFilePaths(wildcardPath));
                            break;
                        case XmlFileSystemObjectType.Folder:
                            replacedPath.AddRange(GetDirectories(wildcardPath));
                            break;
                    }
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (FileNotFoundException)
                {
                }
                catch (Exception ex)
                {
                    CommonUtilities.LogException(ex);
                }
            }
        }

        // Only file and folder results are checked; RemoveImplausible also keeps entries starting
        // with "HKEY_".
        if (targetType is XmlFileSystemObjectType.File or XmlFileSystemObjectType.Folder)
        {
            DerivedTargetGuard.RemoveImplausible(replacedPath, "Path resolution");
        }

        return replacedPath;
    }

    private static string? GetLocalLow()
    {
        try
        {
            return Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))?.FullName!, "LocalLow");
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Each branch rewrites one composite tag and feeds the result back in, so nested tags expand
    /// too. The profile tags are matched anywhere in the path, the others only as a prefix. Example
    /// with the Chromium layout and DataFolders ["%LOCALAPPDATA%\X"]: "%BROWSERPROFILE%\Cookies"
    /// becomes "%BROWSERDATA%\User Data\%CHROMIUMPROFILE%\Cookies". That gives
    /// "%LOCALAPPDATA%\X\User Data\Default\Cookies" and "...\Profile *\Cookies", and the caller
    /// replaces %LOCALAPPDATA% later.
    /// </summary>
    private IEnumerable<string> GetAllBaseFolder(string path, XmlProgram? program)
    {
        var tempPath = new List<string>();
        if (path.Contains(BrowserProfileTag))
        {
            // Without a program, the Chromium layout is assumed.
            foreach (var tempUserFolder in GetProfileFolders(program?.ProfileLayout ?? XmlProfileLayout.Chromium))
            {
                tempPath.AddRange(GetAllBaseFolder(path.Replace(BrowserProfileTag, tempUserFolder), program));
            }

            return tempPath;
        }

        if (path.Contains(ChromiumProfileTag))
        {
            tempPath.AddRange(GetAllBaseFolder(path.Replace(ChromiumProfileTag, "Default"), program));
            tempPath.AddRange(GetAllBaseFolder(path.Replace(ChromiumProfileTag, "Profile *"), program));

            return tempPath;
        }

        if (path.StartsWith(BrowserDataTag))
        {
            // A null program or an empty DataFolders list makes the template produce no paths at
            // all.
            foreach (var dataFolder in program?.DataFolders ?? [])
            {
                tempPath.AddRange(GetAllBaseFolder(path.Replace(BrowserDataTag, dataFolder), program));
            }

            return tempPath;
        }

        if (path.StartsWith("%EDGEUSERFOLDERS%"))
        {
            return GetAllBaseFolder(path.Replace("%EDGEUSERFOLDERS%", "%EDGEFOLDERS%\\User\\Default"), program);
        }

        if (path.StartsWith("%EDGEFOLDERS%"))
        {
            // Each template yields these four package-folder variants. Their '?' segments are left
            // for the caller's wildcard expansion.
            tempPath.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", @"%LOCALAPPDATA%\Packages\Microsoft.MicrosoftEdge_?????????????\AC"), program));
            tempPath.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", @"%LOCALAPPDATA%\Packages\Microsoft.MicrosoftEdge_?????????????\AC\MicrosoftEdge"), program));
            tempPath.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", @"%LOCALAPPDATA%\Packages\Microsoft.MicrosoftEdge_?????????????\AC\#!???"), program));
            tempPath.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", @"%LOCALAPPDATA%\Packages\Microsoft.MicrosoftEdge_?????????????\AC\#!???\MicrosoftEdge"), program));

            return tempPath;
        }

        if (path.StartsWith("%IEFOLDERS%"))
        {
            // Each of these four roots then goes through %ALLAPPDATA%, so one template yields
            // twelve base paths.
            tempPath.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", @"%ALLAPPDATA%\Microsoft\Windows"), program));
            tempPath.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", @"%ALLAPPDATA%\Microsoft\Internet Explorer"), program));
            tempPath.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", @"%ALLAPPDATA%\Packages\windows_ie_ac_001\AC"), program));
            tempPath.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", @"%ALLAPPDATA%\Packages\windows_ie_ac_001\AC\Microsoft\Internet Explorer"), program));

            return tempPath;
        }

        if (path.StartsWith("%ALLAPPDATA%"))
        {
            tempPath.AddRange(GetAllBaseFolder(path.Replace("%ALLAPPDATA%", @"%APPDATA%"), program));
            tempPath.AddRange(GetAllBaseFolder(path.Replace("%ALLAPPDATA%", @"%LOCALAPPDATA%"), program));
            tempPath.AddRange(GetAllBaseFolder(path.Replace("%ALLAPPDATA%", @"%LOCALAPPDATALOW%"), program));

            return tempPath;
        }

        // No composite tag remains, so the path becomes a single base path that still holds any
        // simple tags.
        tempPath.Add(path);

        return tempPath;
    }

    private static string[] GetProfileFolders(XmlProfileLayout layout) =>

        // The Opera layout keeps its profile data directly in ``BROWSERDATA``, in ``Default``
        // and in ``_side_profiles``; the other layouts use ``User Data``.
        layout == XmlProfileLayout.Opera
            ? [BrowserDataTag, "%BROWSERDATA%\\Default", "%BROWSERDATA%\\_side_profiles\\*"]
            : ["%BROWSERDATA%\\User Data\\%CHROMIUMPROFILE%"];

    private static string ReplaceProgramInstallationPath(string whereToReplace, string programInstallationPath)
    {
        if (!whereToReplace.Contains("%PROGRAMINSTALLPATH%"))
        {
            return whereToReplace;
        }

        if (string.IsNullOrEmpty(programInstallationPath))
        {
            throw new DirectoryNotFoundException("ProgramNotFound");
        }

        // Only the directory part of the given install path is used, e.g. C:\Apps\B\b.exe gives
        // C:\Apps\B.
        return whereToReplace.Replace("%PROGRAMINSTALLPATH%", Path.GetDirectoryName(programInstallationPath));
    }

    private static bool FindByAsteriskOrQuestionMark(string value) => value.Contains('*') || value.Contains('?');

    public IEnumerable<string> GetDirectories(string path)
    {
        if (!path.Contains('*') && !path.Contains('?'))
        {
            return Directory.Exists(path) ? new[] { path } : Array.Empty<string>();
        }

        // Splits the path into segments and walks them one at a time, so a wildcard may appear in
        // any segment and not only the last.
        return GetDirectoriesInternal(string.Empty, path.Split(Path.DirectorySeparatorChar), 0);
    }

    /// <summary>
    /// Literal segments are appended to basePath with a trailing separator, and wildcard segments
    /// are listed through GetSubfolders, recursing into each match. The last segment is either
    /// checked for existence or listed. Example: "C:\A\Profile *\Cache" goes "C:\" to "C:\A\",
    /// lists "Profile *", e.g. C:\A\Profile 1, and then checks C:\A\Profile 1\Cache. A missing
    /// folder in the chain throws DirectoryNotFoundException to the caller.
    /// </summary>
    private IEnumerable<string> GetDirectoriesInternal(string basePath, IList<string> pathSplit, int index)
    {
        var first = pathSplit[index];
        var i = index + 1;
        if (pathSplit.Count - 1 == index)
        {
            if (!first.Contains('*') && !first.Contains('?'))
            {
                return Directory.Exists(Path.Combine(basePath, first)) ? new[] { Path.Combine(basePath, first) } : Array.Empty<string>();
            }

            return GetSubfolders(basePath, first).ToList();
        }

        if (!first.Contains('*') && !first.Contains('?'))
        {
            return GetDirectoriesInternal(Path.Combine(basePath, first + Path.DirectorySeparatorChar), pathSplit, i);
        }

        List<string> tempFolders = new();

        var subfolders = GetSubfolders(basePath, first);
        foreach (var folder in subfolders)
        {
            tempFolders.AddRange(GetDirectoriesInternal(folder, pathSplit, i));
        }

        return tempFolders;
    }

    private string[] GetSubfolders(string folder, string pattern)
    {
        if (_subfolders == null)
        {
            return Directory.GetDirectories(folder, pattern, SearchOption.TopDirectoryOnly);
        }

        // The cached array is returned itself on later hits, not a copy. Exceptions other than
        // DirectoryNotFoundException are not cached and reach the caller.
        var key = folder + Path.PathSeparator + pattern;
        if (!_subfolders.TryGetValue(key, out var subfolders))
        {
            try
            {
                subfolders = Directory.GetDirectories(folder, pattern, SearchOption.TopDirectoryOnly);
            }
            catch (DirectoryNotFoundException)
            {
                // A missing folder is cached as well, so repeated lookups fail like uncached ones.
                subfolders = null;
            }

            _subfolders[key] = subfolders;
        }

        return subfolders ?? throw new DirectoryNotFoundException($"Could not find a part of the path '{folder}'.");
    }

    private FirefoxProfileDiscovery.ProfileFolders GetFirefoxProfileFolders(string pathToIniFileWithProfiles)
    {
        if (_firefoxProfileFolders == null)
        {
            return FirefoxProfileDiscovery.GetProfileFolders(pathToIniFileWithProfiles);
        }

        // Dictionary keys cannot be null, so a null ini path is stored under "".
        var key = pathToIniFileWithProfiles ?? string.Empty;
        if (!_firefoxProfileFolders.TryGetValue(key, out var folders))
        {
            folders = FirefoxProfileDiscovery.GetProfileFolders(pathToIniFileWithProfiles);
            _firefoxProfileFolders[key] = folders;
        }

        return folders;
    }

    public IEnumerable<string> GetFilePaths(string path)
    {
        List<string> files = new List<string>();
        if (!path.Contains('*') && !path.Contains('?'))
        {
            if (File.Exists(path))
            {
                files.Add(path);
            }

            return files;
        }

        // The path is split into a folder part, which may hold wildcards, and a file-name pattern.
        // A pattern with no folder part yields no files.
        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var fileName = Path.GetFileName(path);
        if (string.IsNullOrEmpty(directory))
        {
            return files;
        }

        // Expanding the folder part sits outside the try, so a missing folder reaches
        // ReplaceKnownXMLTags, which drops the entry. A failure listing one folder is logged and
        // skipped, and the remaining folders are still listed.
        foreach (var dir in GetDirectories(directory).ToList())
        {
            try
            {
                files.AddRange(Directory.GetFiles(dir, fileName, SearchOption.TopDirectoryOnly));
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
            }
        }

        return files;
    }
}
