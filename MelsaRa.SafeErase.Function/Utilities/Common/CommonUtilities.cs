using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.Function.Utilities.Common;

/// <summary>
/// Folder sizes and contents, logging of exceptions and the rights of the process.
/// </summary>
public static class CommonUtilities
{
    /// <summary>Whether the process runs with the rights of an administrator.</summary>
    public static bool UserIsAdministrator => Helper.IsStartedAsAdministrator;

    /// <summary>Writes the exception to the log.</summary>
    public static void LogException(Exception ex) => Helper.LogException(ex);

    /// <summary>
    /// The bytes of the files in the folder and its subfolders. Unreadable folders count as empty.
    /// </summary>
    /// <param name="doNotResolveReparsePointTarget">Whether linked folders (junctions, symbolic links) are left out.</param>
    public static long GetDirectorySize(string path, bool doNotResolveReparsePointTarget)
    {
        long size = 0;

        foreach (var (entry, _) in Walk(new DirectoryInfo(path), !doNotResolveReparsePointTarget))
        {
            if (entry is FileInfo file)
                size += file.Length;
        }

        return size;
    }

    /// <summary>
    /// The files of the folder and its subfolders as targets, and with includeFolder the folders too (each after its content).
    /// </summary>
    public static List<EraseTarget> GetFilesOfFoldersRecursive(string folder, bool includeFolder, bool resolveReparsePoints)
    {
        var targets = new List<EraseTarget>();
        var root = new DirectoryInfo(folder);

        foreach (var (entry, isLink) in Walk(root, resolveReparsePoints))
        {
            if (entry is FileInfo file)
                targets.Add(new FileTarget(file.FullName, file.Length));
            else if (includeFolder)
                targets.Add(new FolderTarget(entry.FullName, false) { IsReparsePoint = isLink });
        }

        if (includeFolder && root.Exists)
            targets.Add(new FolderTarget(root.FullName, false));

        return targets;
    }

    // The entries below the folder, the content of a folder before the folder itself; linked folders are entered only when asked.
    private static IEnumerable<(FileSystemInfo Entry, bool IsLink)> Walk(DirectoryInfo folder, bool followLinks)
    {
        IEnumerable<FileSystemInfo> entries;
        try
        {
            entries = folder.EnumerateFileSystemInfos().ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogException(ex);
            yield break;
        }

        foreach (var entry in entries)
        {
            var isLink = (entry.Attributes & FileAttributes.ReparsePoint) != 0;

            if (entry is DirectoryInfo subfolder)
            {
                if (!isLink || followLinks)
                {
                    foreach (var inner in Walk(subfolder, followLinks))
                        yield return inner;
                }

                yield return (subfolder, isLink);
            }
            else
            {
                yield return (entry, isLink);
            }
        }
    }
}
