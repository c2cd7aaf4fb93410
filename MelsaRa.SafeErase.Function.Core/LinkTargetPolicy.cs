using System.Runtime.InteropServices;
namespace MelsaRa.SafeErase.Function.Core;

// Decides whether a path lies on a local volume, and whether it is a volume root, a system location or a user-profile
// location that must not be erased.
public static class LinkTargetPolicy
{
    public static bool IsLocalPath(string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath))
            return false;
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return fullPath.StartsWith('/');
        if (fullPath.Length < 3 || !char.IsAsciiLetter(fullPath[0]) || fullPath[1] != ':' || fullPath[2] != '\\')
            return false;
        try
        {
            var type = new DriveInfo(fullPath[..3]).DriveType;
            return type is not (DriveType.NoRootDirectory or DriveType.Unknown or DriveType.Network);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsProtected(string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath))
            return true;
        var normalized = Path.TrimEndingDirectorySeparator(fullPath);
        var volumeRoot = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(volumeRoot) || string.Equals(Path.TrimEndingDirectorySeparator(volumeRoot), normalized, PathComparison))
            return true;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var segments = normalized[volumeRoot.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length > 0 && WindowsProtectedTopFolders.Contains(segments[0], StringComparer.OrdinalIgnoreCase))
                return true;
            if (segments.Length <= 2 && WindowsProfileTopFolders.Contains(segments[0], StringComparer.OrdinalIgnoreCase))
                return true;
        }
        foreach (var protectedPath in ProtectedSubtrees.Value)
        {
            // At or below a protected folder is a hit, and so is a folder above one, whose removal would take the
            // protected folder with it.
            if (IsSameOrBelow(normalized, protectedPath) || IsSameOrBelow(protectedPath, normalized))
                return true;
        }
        foreach (var profileFolder in ProfileFolders.Value)
        {
            // The folder holding the profiles and any folder above it.
            if (IsSameOrBelow(profileFolder, normalized))
                return true;
            // A single profile directly inside that folder.
            if (string.Equals(Path.GetDirectoryName(normalized), profileFolder, PathComparison))
                return true;
        }
        return false;
    }

    public static bool IsSameOrBelow(string path, string folder)
    {
        var normalizedPath = Path.TrimEndingDirectorySeparator(path);
        var normalizedFolder = Path.TrimEndingDirectorySeparator(folder);
        if (string.Equals(normalizedPath, normalizedFolder, PathComparison))
            return true;
        var prefix = normalizedFolder.EndsWith(Path.DirectorySeparatorChar) ? normalizedFolder : normalizedFolder + Path.DirectorySeparatorChar;
        return normalizedPath.StartsWith(prefix, PathComparison);
    }

    private static string[] BuildProtectedSubtrees()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return UnixProtectedFolders;
        return [.. new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonProgramFiles,
            Environment.SpecialFolder.CommonProgramFilesX86, Environment.SpecialFolder.CommonApplicationData }
            .Select(Environment.GetFolderPath)
            .Where(folder => !string.IsNullOrEmpty(folder))
            .Select(Path.TrimEndingDirectorySeparator)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    // The folders holding the user profiles outside Windows.
    private static readonly string[] UnixProfileFolders = ["/home", "/Users"];

    private static string[] BuildProfileFolders()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return UnixProfileFolders;
        List<string> folders = [];
        var profileRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var profilesFolder = string.IsNullOrEmpty(profileRoot) ? null : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(profileRoot));
        if (!string.IsNullOrEmpty(profilesFolder))
            folders.Add(profilesFolder);
        var publicFolder = Environment.GetEnvironmentVariable("PUBLIC") ?? string.Empty;
        var publicProfilesFolder = string.IsNullOrEmpty(publicFolder)
            ? null
            : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(publicFolder));
        if (!string.IsNullOrEmpty(publicProfilesFolder) && !folders.Contains(publicProfilesFolder, StringComparer.OrdinalIgnoreCase))
            folders.Add(publicProfilesFolder);
        return [.. folders];
    }

    private static readonly StringComparison PathComparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    // Folders directly below a Windows volume root: system folders are refused at any depth, profile roots up to two
    // levels down.
    private static readonly string[] WindowsProtectedTopFolders =
        ["Windows", "Program Files", "Program Files (x86)", "ProgramData", "Recovery", "Boot", "System Volume Information"];
    private static readonly string[] WindowsProfileTopFolders = ["Users", "Documents and Settings"];

    private static readonly string[] UnixProtectedFolders =
        ["/bin", "/boot", "/dev", "/etc", "/lib", "/lib32", "/lib64", "/libx32", "/opt", "/proc", "/root", "/run", "/sbin", "/snap",
            "/sys", "/usr", "/var", "/Applications", "/Library", "/System", "/cores", "/private"];

    // System folders, resolved once on first use.
    private static readonly Lazy<string[]> ProtectedSubtrees = new(BuildProtectedSubtrees);

    // The folders holding the user profiles: the parents of %USERPROFILE% and %PUBLIC% on Windows, /home and /Users
    // elsewhere; resolved once on first use.
    private static readonly Lazy<string[]> ProfileFolders = new(BuildProfileFolders);
}
