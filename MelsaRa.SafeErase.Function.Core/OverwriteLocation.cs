using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// Every check that can return false treats writes as possibly landing somewhere other than the
/// existing content.
/// </summary>
public static class OverwriteLocation
{
    /// <summary>File attribute bit: NTFS/ReFS file integrity stream is enabled.</summary>
    public const FileAttributes IntegrityStream = FileAttributes.IntegrityStream;

    /// <summary>Reparse tag of NTFS Data Deduplication.</summary>
    public const uint DedupReparseTag = 0x80000013;

    /// <summary>Reparse tag of WOF (Windows Overlay Filter) compression.</summary>
    public const uint WofReparseTag = 0x80000017;

    /// <summary>
    /// Looks up the volume mount point of a path.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNameW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNameW(string lpszFileName,
        [Out] char[] lpszVolumePathName, uint cchBufferLength);

    /// <summary>
    /// Reads the file system name of a volume.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string lpRootPathName,
        [Out] char[] lpVolumeNameBuffer, uint nVolumeNameSize,
        out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength,
        out uint lpFileSystemFlags,
        [Out] char[] lpFileSystemNameBuffer, uint nFileSystemNameSize);

    /// <summary>
    /// Decides from the given state whether a file is overwritten at the place where its
    /// content lies on disk. In-place overwriting is only assumed if the file is not
    /// compressed, has no integrity stream, is not a deduplicated or WOF-compressed file
    /// and the file system is known and not ReFS.
    /// </summary>
    public static bool IsInPlace(FileAttributes attributes, uint reparseTag, string? fileSystem)
    {
        // Either bit alone is enough to rule out in-place overwriting.
        if ((attributes & (FileAttributes.Compressed | IntegrityStream)) != 0)
        {
            return false;
        }

        if (reparseTag == DedupReparseTag || reparseTag == WofReparseTag)
        {
            return false;
        }

        // An unknown file system (null) also counts as not in place; the ReFS match ignores case.
        return fileSystem != null
            && !fileSystem.Equals("ReFS", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides from the live state of the file whether it is overwritten at the place
    /// where its content lies on disk. If the state cannot be read, false is returned.
    /// </summary>
    public static bool IsInPlace(string fileName)
    {
        // The attribute evaluation only applies to Windows; elsewhere nothing is reported.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return true;
        }

        try
        {
            var attributes = File.GetAttributes(fileName);
            // Without a reparse point the tag stays 0, which matches neither the dedup nor the WOF
            // tag.
            uint reparseTag = 0;
            if ((attributes & FileAttributes.ReparsePoint) != 0
                && !CloudFileDetector.TryGetReparseTag(fileName, out reparseTag))
            {
                // a reparse point whose tag cannot be read is not assumed to be in place
                return false;
            }

            return IsInPlace(attributes, reparseTag, FileSystemOf(fileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Only these exception types become false; any other exception reaches the caller.
            return false;
        }
    }

    /// <summary>
    /// File system name of the volume containing <paramref name="fileName"/>,
    /// or null if it can not be determined.
    /// </summary>
    private static string? FileSystemOf(string fileName)
    {
        // If the call fails, for example on a path too long for 1024 chars, the result is null and
        // the file counts as not in place.
        var volumePath = new char[1024];
        if (!GetVolumePathNameW(fileName, volumePath, (uint)volumePath.Length))
        {
            return null;
        }

        // Failure here likewise yields null and the file counts as not in place.
        var fileSystemName = new char[64];
        if (!GetVolumeInformationW(UpToNull(volumePath), null, 0,
            out _, out _, out _, fileSystemName, (uint)fileSystemName.Length))
        {
            return null;
        }

        return UpToNull(fileSystemName);
    }
    
    private static string UpToNull(char[] buffer)
    {
        // Buffers filled by the Win32 API carry trailing '\0' characters; they are cut
        // off so that comparisons like Equals("ReFS", ...) work.
        var terminatorIndex = Array.IndexOf(buffer, '\0');
        // Without any terminator the whole buffer becomes the string.
        return new string(buffer, 0, terminatorIndex < 0 ? buffer.Length : terminatorIndex);
    }
}
