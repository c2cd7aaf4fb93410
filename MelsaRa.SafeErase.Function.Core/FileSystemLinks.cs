/*
 * Helpers for the Windows file system that detect reparse points, hard links and volume mount
 * points, resolve a link to its final target, build a stable identity string for a file, and
 * delete a single name while ignoring the read-only attribute. On Windows they call kernel32
 * directly; elsewhere most of them fall back to managed APIs or plain full paths.
 * TryResolveFinalTarget, GetRealPath and TryGetIdentity all open a handle through OpenForMetadata,
 * read the path through TryGetFinalPath and the identity through GetIdentity, and then close the
 * handle. NormalizeWin32Path turns the prefixed forms that Windows returns into ordinary drive or
 * UNC paths.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.SafeErase.Function.Core;

public static class FileSystemLinks
{
    const int MaxPath = 260;
    const uint FileReadAttributes = 0x80;
    const uint DeleteAccess = 0x00010000;
    const uint FileShareAll = 0x00000007;
    const uint OpenExisting = 3;
    const uint FileFlagBackupSemantics = 0x02000000;
    const uint FileFlagOpenReparsePoint = 0x00200000;
    const int FileDispositionInfoExClass = 21;
    const uint FileDispositionFlagDelete = 0x00000001;
    const uint FileDispositionFlagPosixSemantics = 0x00000002;
    const uint FileDispositionFlagIgnoreReadOnly = 0x00000010;
    const int FileIdInfoClass = 18;
    const uint VolumeNameDos = 0;
    const int MaxVolumeNameLength = 50;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(
        string lpFileName, uint dwDesiredAccess, uint dwShareMode, nint lpSecurityAttributes,
        uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(
        SafeFileHandle hFile, out ByHandleFileInformation lpFileInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetFileInformationByHandle(
        SafeFileHandle hFile, int fileInformationClass, ref FileDispositionInfoEx lpFileInformation, int dwBufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandleEx(
        SafeFileHandle hFile, int fileInformationClass, out FileIdInfo lpFileInformation, int dwBufferSize);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetFinalPathNameByHandleW(SafeFileHandle hFile, [Out] char[] lpszFilePath, uint cchFilePath, uint dwFlags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetVolumeNameForVolumeMountPointW(
        string lpszVolumeMountPoint, [Out] char[] lpszVolumeName, uint cchBufferLength);

    /// <summary>
    /// Adds the verbatim prefix only to a fully qualified, backslash-only path that is at least 260
    /// characters long or has a segment ending in a space or a dot, since Win32 normalization would
    /// trim those characters. Example: C:\dir\name. becomes \\?\C:\dir\name. and \\srv\share\x
    /// becomes \\?\UNC\srv\share\x . Paths that already have a prefix, paths with . or .. segments
    /// and all other paths come back unchanged, because the prefix turns off normalization and
    /// would make . and .. literal names.
    /// </summary>
    public static string ExactPath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            path.StartsWith(@"\\.\", StringComparison.Ordinal) || !Path.IsPathFullyQualified(path) ||
            path.Contains('/'))
        {
            return path;
        }

        bool needsVerbatim = path.Length >= MaxPath;
        foreach (string segment in path.Split(Path.DirectorySeparatorChar))
        {
            if (segment is "." or "..")
            {
                return path;
            }

            needsVerbatim |= segment.Length > 0 &&
                (segment[^1] == ' ' || segment[^1] == '.');
        }

        if (!needsVerbatim)
        {
            return path;
        }

        return path.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + path[2..]
            : @"\\?\" + path;
    }

    public static bool IsLink(FileSystemInfo entry)
    {
        try
        {
            // Any exception makes the entry count as a link, so an entry whose attributes or
            // target cannot be read is treated as a link.
            return (entry.Attributes & FileAttributes.ReparsePoint) != 0 && entry.LinkTarget is not null;
        }
        catch
        {
            return true;
        }
    }

    public static bool HasMultipleHardLinks(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return false;
        }

        using SafeFileHandle handle = CreateFileW(path, FileReadAttributes, FileShareAll,
            nint.Zero, OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint, nint.Zero);
        // The handle is opened with the reparse-point flag, so a link's own count is read and not
        // its target's. Backup semantics allow directories to be opened. A failed open or query
        // returns false.
        return !handle.IsInvalid && GetFileInformationByHandle(handle, out var info) && info.NumberOfLinks > 1;
    }

    public static void DeleteNameIgnoringReadOnly(string path)
    {
        using SafeFileHandle handle = CreateFileW(path, DeleteAccess, FileShareAll,
            nint.Zero, OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint, nint.Zero);
        if (handle.IsInvalid)
        {
            // Read-only flags do not stop the delete, because the ignore-read-only disposition
            // flag below overrides them.
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot open '{path}' for deletion.");
        }

        // With POSIX semantics the name is unlinked as soon as the handle closes at the end of
        // this method, even if other handles still have the file open.
        var disposition = new FileDispositionInfoEx
        {
            Flags = FileDispositionFlagDelete | FileDispositionFlagPosixSemantics |
                FileDispositionFlagIgnoreReadOnly
        };
        // The size passed is one uint, matching the single Flags field of FileDispositionInfoEx.
        if (!SetFileInformationByHandle(handle, FileDispositionInfoExClass, ref disposition,
            sizeof(uint)))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot delete '{path}'.");
        }
    }

    public static bool IsVolumeMountPoint(DirectoryInfo entry)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return false;
        }

        try
        {
            string? target = entry.LinkTarget;
            // A link whose target normalizes to a \\?\Volume{ path points at a whole volume.
            if (target is not null && IsVolumeGuidPath(target))
            {
                return true;
            }
        }
        catch
        {
            // An unreadable link target counts as a mount point, just as unreadable entries count
            // as links in IsLink.
            return true;
        }

        // Fifty characters fit \\?\Volume{GUID}\ (49 characters) plus the terminating null.
        var buffer = new char[MaxVolumeNameLength];
        // The Win32 call needs a trailing backslash, so any existing separator is trimmed and
        // exactly one is added. It succeeds only when the directory is a mount point.
        return GetVolumeNameForVolumeMountPointW(
            Path.TrimEndingDirectorySeparator(entry.FullName) + Path.DirectorySeparatorChar,
            buffer, (uint)buffer.Length);
    }

    public static string? GetVolumeName(string root)
    {
        var buffer = new char[MaxVolumeNameLength];
        string mountPoint = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        // The buffer is zero-filled past the returned name, so the trailing nulls are trimmed off.
        // Null is returned when the root is not a mount point.
        return GetVolumeNameForVolumeMountPointW(mountPoint, buffer, (uint)buffer.Length)
            ? new string(buffer).TrimEnd('\0')
            : null;
    }

    public static bool TryResolveFinalTarget(FileSystemInfo link, out LinkTargetInfo target)
    {
        target = default;
        try
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Off Windows the chain is followed to its final target. A missing target returns
                // false, and the identity is simply the trimmed path.
                var resolved = link.ResolveLinkTarget(true);
                if (resolved is null || !resolved.Exists)
                {
                    return false;
                }

                string path = Path.TrimEndingDirectorySeparator(resolved.FullName);
                target = new LinkTargetInfo(path, resolved is DirectoryInfo, path);
                return true;
            }

            string? linkTarget = link.LinkTarget;
            // Targets that normalize to a path starting with \\ are rejected. These are UNC shares
            // and non-drive verbatim paths such as volume GUID paths.
            if (linkTarget is null || NormalizeWin32Path(linkTarget).StartsWith(@"\\", StringComparison.Ordinal))
            {
                return false;
            }

            using SafeFileHandle handle = OpenForMetadata(link.FullName, followLinks: true);
            if (handle.IsInvalid || !TryGetFinalPath(handle, out string finalPath) ||
                !GetFileInformationByHandle(handle, out var info))
            {
                return false;
            }

            // Opening with followLinks true means the path, directory flag and identity all
            // describe the final target, not the link.
            target = new LinkTargetInfo(finalPath, (info.FileAttributes & (uint)FileAttributes.Directory) != 0,
                GetIdentity(handle, info));
            return true;
        }
        catch (Exception ex)
        {
            // Failures are reported to the error handler when one is set, and the method returns
            // false without throwing.
            SafeEraseCore.ErrorHandler?.Invoke(ex, $"Failed to resolve link target: {link.FullName}");
            return false;
        }
    }

    public static string GetRealPath(string path)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            using SafeFileHandle handle = OpenForMetadata(path, followLinks: true);
            if (!handle.IsInvalid && TryGetFinalPath(handle, out string finalPath))
            {
                return finalPath;
            }
        }
        // This is also the fallback when the handle or the final-path query fails. It yields the
        // lexical full path with links left unresolved.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    public static bool TryGetIdentity(string path, out string identity)
    {
        identity = string.Empty;
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Off Windows the identity is the full path, so two hard links to one file get
            // different identities.
            identity = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            return true;
        }

        using SafeFileHandle handle = OpenForMetadata(path, followLinks: false);
        if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info))
        {
            return false;
        }
        identity = GetIdentity(handle, info);
        return true;
    }

    /// <summary>
    /// Shared open for metadata only. Without followLinks the reparse-point flag makes the handle
    /// refer to the link itself.
    /// </summary>
    static SafeFileHandle OpenForMetadata(string path, bool followLinks)
        => CreateFileW(path, FileReadAttributes, FileShareAll, nint.Zero, OpenExisting,
            FileFlagBackupSemantics | (followLinks ? 0 : FileFlagOpenReparsePoint), nint.Zero);

    static string GetIdentity(SafeFileHandle handle, ByHandleFileInformation info)
    {
        // The 128-bit file ID is tried first, giving 16 hex digits of volume serial, a colon and
        // 32 hex digits of ID. If that query fails, the 64-bit index gives the same 16 digits, a
        // colon and 16 digits. The two forms differ in length, so the same file yields different
        // strings depending on which query succeeded.
        return GetFileInformationByHandleEx(handle, FileIdInfoClass, out var idInfo,
            Marshal.SizeOf<FileIdInfo>())
            ? $"{idInfo.VolumeSerialNumber:X16}:{idInfo.FileIdHigh:X16}{idInfo.FileIdLow:X16}"
            : $"{info.VolumeSerialNumber:X16}:{info.FileIndexHigh:X8}{info.FileIndexLow:X8}";
    }

    static bool TryGetFinalPath(SafeFileHandle handle, out string finalPath)
    {
        finalPath = string.Empty;
        var buffer = new char[512];
        while (true)
        {
            // The Win32 call returns the path length without the null when the buffer fits. When
            // it does not fit, it returns the size needed including the null, which is always at
            // least the buffer length, so the loop reallocates and retries. Zero means failure.
            uint required = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, VolumeNameDos);
            if (required == 0)
            {
                return false;
            }
            if (required < buffer.Length)
            {
                finalPath = NormalizeWin32Path(new string(buffer, 0, (int)required));
                finalPath = Path.TrimEndingDirectorySeparator(finalPath);
                // A bare drive like C: would name the current directory on that drive, so the root
                // separator is put back to give C:\.
                if (finalPath.Length == 2 && finalPath[1] == ':')
                {
                    finalPath += Path.DirectorySeparatorChar;
                }
                return true;
            }
            buffer = new char[required];
        }
    }

    /// <summary>
    /// Strips the \\?\ and NT \??\ prefixes: \\?\C:\x becomes C:\x and \??\UNC\srv\s becomes
    /// \\srv\s. Paths without a drive letter keep a \\?\ prefix, so \??\Volume{id}\ becomes
    /// \\?\Volume{id}\.
    /// </summary>
    public static string NormalizeWin32Path(string path)
    {
        foreach (string prefix in new[] { @"\\?\", @"\??\" })
        {
            if (path.StartsWith(prefix, StringComparison.Ordinal))
            {
                string rest = path[prefix.Length..];
                if (rest.StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase))
                {
                    return @"\\" + rest[4..];
                }
                return rest.Length >= 2 && rest[1] == ':' ? rest : @"\\?\" + rest;
            }
        }
        return path;
    }

    static bool IsVolumeGuidPath(string path) =>
        NormalizeWin32Path(path).StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sequential layout matching BY_HANDLE_FILE_INFORMATION; the field order and types must match
    /// the native struct for the out parameter to be filled correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct FileDispositionInfoEx
    {
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct FileIdInfo
    {
        /// <summary>
        /// Native FILE_ID_INFO layout: an 8-byte volume serial followed by the 16-byte file ID,
        /// read here as two ulongs in memory order.
        /// </summary>
        public ulong VolumeSerialNumber;
        public ulong FileIdLow;
        public ulong FileIdHigh;
    }
}

/// <summary>
/// Path is the resolved path, IsDirectory says whether the target is a directory, and Identity
/// comes from GetIdentity on Windows or equals Path elsewhere.
/// </summary>
public readonly record struct LinkTargetInfo(string Path, bool IsDirectory, string Identity);
