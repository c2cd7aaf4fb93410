using System.IO;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.CLI;

/// <summary>
/// The check of a file or folder path given on the command line before it is erased.
/// </summary>
internal static class CliTargetPolicy
{
    /// <summary>
    /// Resolves <paramref name="path"/> (a plain relative path against <paramref name="currentDirectory"/>) and tells
    /// whether it may be erased. A volume root is refused before the protected locations are asked.
    /// </summary>
    public static CliTargetVerdict Check(string path, string currentDirectory, Func<string, bool> isProtected, out string fullPath)
    {
        fullPath = null;
        if (string.IsNullOrWhiteSpace(path) || path.IndexOf('"') >= 0 || CommandLinePaths.IsDevicePath(path))
            return CliTargetVerdict.Invalid;

        // "C:", "C:x" and "\x" depend on the current folder of a drive: refused.
        if (Path.IsPathRooted(path) && !Path.IsPathFullyQualified(path))
            return CliTargetVerdict.NotFullyQualified;

        try
        {
            fullPath = Path.GetFullPath(path, currentDirectory);
        }
        catch (Exception)
        {
            return CliTargetVerdict.Invalid;
        }

        if (CommandLinePaths.IsRoot(fullPath))
            return CliTargetVerdict.Root;
        if (isProtected(fullPath))
            return CliTargetVerdict.Protected;
        return CliTargetVerdict.Allowed;
    }

    /// <summary>The error line for a refused path.</summary>
    public static string Explain(CliTargetVerdict verdict, string path, string fullPath)
    {
        return verdict switch
        {
            CliTargetVerdict.NotFullyQualified => $"Give a complete path such as C:\\Data\\Old or a path relative to the current folder: {path}",
            CliTargetVerdict.Root => $"A drive root is never erased: {fullPath}",
            CliTargetVerdict.Protected => $"{fullPath} is in Windows, a program folder or a user profile folder. Add --force to erase it anyway.",
            _ => $"Not a valid path: {path}",
        };
    }
}
