/*
 * Works out whether a file's data is held somewhere other than the local disk, using two checks.
 * The first reads the attribute flags. The second compares the file's reparse tag with the cloud
 * tag. IsCloudFile runs only on Windows. It first needs the reparse-point attribute, and only then
 * reads the tag through FindFirstFileExW, which returns the tag in the dwReserved0 field of its
 * find data. Both checks that take a path report false on any exception rather than throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// Detects cloud placeholders/files.
/// </summary>
public static class CloudFileDetector
{
    // https://learn.microsoft.com/windows/win32/fileio/file-attribute-constants
    public const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    public const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
    private const FileAttributes ContentNotLocalAttributes =
        RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline;

    /// <summary>https://learn.microsoft.com/windows/win32/fileio/reparse-point-tags</summary>
    private const UInt32 CloudReparseTag = 0x9000001A;

    /// <summary>
    /// Mask for bits 12-15 of a reparse tag, which hold the variant of the
    /// cloud reparse tags.
    /// </summary>
    private const UInt32 CloudReparseTagVariantMask = 0x0000F000;

    private const Int32 FindExInfoBasic = 1;
    private const Int32 FindExSearchNameMatch = 0;

    /// <summary>
    /// Any one of the three flags is enough, so attributes carrying only Offline already count as
    /// not local.
    /// </summary>
    public static Boolean IsContentNotLocal(FileAttributes attributes) =>
        (attributes & ContentNotLocalAttributes) != 0;

    /// <summary>A failure reports no cloud file.</summary>
    public static Boolean IsContentNotLocal(String path)
    {
        try
        {
            return IsContentNotLocal(File.GetAttributes(path));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clearing the variant bits lets every variant match, for example 0x9000101A &amp; ~0xF000
    /// gives 0x9000001A, which is true.
    /// </summary>
    public static Boolean IsCloudReparseTag(UInt32 reparseTag) =>
        (reparseTag & ~CloudReparseTagVariantMask) == CloudReparseTag;

    public static Boolean IsCloudFile(String path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || String.IsNullOrEmpty(path))
            return false;

        try
        {
            // Ordinary files stop here, so most paths never reach the native call.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                return false;

            return TryGetReparseTag(path, out UInt32 tag) && IsCloudReparseTag(tag);
        }
        catch
        {
            return false;
        }
    }

    private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

    /// <remarks>Reads only the already-cached reparse data, so nothing is hydrated.</remarks>
    internal static Boolean TryGetReparseTag(String path, out UInt32 tag)
    {
        tag = 0;

        // FindFirstFileExW fails with ERROR_INVALID_NAME on a trailing separator,
        // which Path.GetDirectoryName can return for a folder selected at the root.
        String trimmedPath = Path.TrimEndingDirectorySeparator(path);
        // A drive root such as C:\ keeps its separator after trimming and has no file name, so it
        // is never looked up and reports no tag.
        if (String.IsNullOrEmpty(Path.GetFileName(trimmedPath)))
            return false;

        IntPtr handle = FindFirstFileExW(
            ToExtendedPath(trimmedPath),
            FindExInfoBasic,
            out WIN32_FIND_DATAW data,
            FindExSearchNameMatch,
            IntPtr.Zero,
            0);

        // On failure the find data holds nothing meaningful, so it must not be read.
        if (handle == InvalidHandleValue)
            return false;

        // Only the first match is needed, and its data was already copied into the struct, so the
        // search handle can be closed before the fields are read.
        FindClose(handle);

        // dwReserved0 carries a reparse tag only when this attribute is set.
        if ((data.dwFileAttributes & (UInt32)FileAttributes.ReparsePoint) == 0)
            return false;

        tag = data.dwReserved0;
        return true;
    }

    /// <remarks>Paths of MAX_PATH length or longer get the extended-length prefix.</remarks>
    private static String ToExtendedPath(String path)
    {
        // A 259-character path is returned unchanged, while a 300-character path \\server\share\x
        // becomes \\?\UNC\server\share\x.
        if (path.Length < 260 || path.StartsWith(@"\\?\", StringComparison.Ordinal))
            return path;

        return path.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + path[2..]
            : @"\\?\" + path;
    }

    #region Imports

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FindFirstFileExW")]
    private static extern IntPtr FindFirstFileExW(
        String lpFileName,
        Int32 fInfoLevelId,
        out WIN32_FIND_DATAW lpFindFileData,
        Int32 fSearchOp,
        IntPtr lpSearchFilter,
        Int32 dwAdditionalFlags);

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "FindClose")]
    private static extern bool FindClose(IntPtr hFindFile);

    /// <summary>
    /// The field order and the fixed 260 and 14 character buffers must match the native layout,
    /// because the out parameter is filled by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WIN32_FIND_DATAW
    {
        public UInt32 dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public UInt32 nFileSizeHigh;
        public UInt32 nFileSizeLow;
        public UInt32 dwReserved0;
        public UInt32 dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public String cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public String cAlternateFileName;
    }

    #endregion
}
