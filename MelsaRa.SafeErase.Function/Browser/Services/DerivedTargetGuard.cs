using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Browser.Services;

/// <summary>
/// Decides whether a target derived at run time from a configuration file is plausible.
///
/// A target is rejected when it is not usable or when it is one of the protected system or
/// user folders, or holds one of them.
/// </summary>
public static class DerivedTargetGuard
{
    /// <summary>
    /// Indicates whether the path can plausibly denote derived browser data.
    /// </summary>
    public static bool IsPlausible(string path) => IsPlausible(path, ProtectedFolders());

    /// <summary>
    /// Indicates whether the path is usable and does not address the given protected folders.
    /// </summary>
    internal static bool IsPlausible(string path, IEnumerable<string> protectedFolders)
    {
        if (!CommandLinePaths.IsUsable(path))
        {
            return false;
        }

        var fullPath = Path.GetFullPath(path);

        return !protectedFolders.Any(folder => !string.IsNullOrEmpty(folder) && LinkTargetPolicy.IsSameOrBelow(folder, fullPath));
    }

    /// <summary>
    /// Removes the implausible entries from the list, logging each one.
    /// </summary>
    public static void RemoveImplausible(List<string> paths, string source)
    {
        paths.RemoveAll(path =>
        {
            if (path.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase) || IsPlausible(path))
            {
                return false;
            }

            Shared.Lib.Base.Logging.Internals.Log?.Warning($"{source}: not erased, not a plausible target: '{path}'");

            return true;
        });
    }

    private static IEnumerable<string> ProtectedFolders()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        yield return profile;

        if (!string.IsNullOrEmpty(profile) && Path.GetDirectoryName(profile) is { } usersFolder)
        {
            yield return usersFolder;
        }

        yield return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

        if (!string.IsNullOrEmpty(profile))
        {
            yield return Path.Combine(profile, "Downloads");
        }
    }
}
