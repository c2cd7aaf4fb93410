using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.SafeErase.Function.Core;

// Opens, renames, attribute-reads and deletes existing files by name without following links. kernel32 CreateFileW exposes no
// OBJ_DONT_REPARSE (only ntdll accepts one), so an existing file on a drive-letter volume is reached through NtCreateFile with
// a handle of the volume root as RootDirectory. Network paths fall back to CreateFileW by name.
internal static class LinkFreeFile
{
    public const uint Delete = 0x10000;
    public const uint ReadAttributes = 0x80;
    public const uint WriteAttributes = 0x100;
    public const uint WriteData = 2;
    public const uint Synchronize = 0x100000;

    // Attributes kept when setting: read-only, hidden, system, archive, normal, temporary, offline, not-content-indexed,
    // pinned and unpinned.
    private const uint ContentAttributes = 0x001831A7;
    private const int ErrorReparsePointEncountered = 4395;
    private const int SharingViolationHResult = unchecked((int)0x80070020);
    private const uint FileTraverse = 0x20;
    private const uint FileShareAll = 0x7; // read | write | delete
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint FileFlagOpenReparsePoint = 0x00200000;
    private const uint ObjCaseInsensitive = 0x40;
    private const uint ObjDontReparse = 0x1000;
    private const uint FileOpen = 1;
    private const uint FileDirectoryFile = 1;
    private const uint FileSynchronousIoNonAlert = 0x20;
    private const uint FileNonDirectoryFile = 0x40;
    private const uint FileOpenForBackupIntent = 0x4000;
    private const uint FileOpenReparsePoint = 0x00200000;
    private const int StatusInvalidParameter = unchecked((int)0xC000000D);
    private const int StatusReparsePointEncountered = unchecked((int)0xC000050B);
    private const int StatusObjectNameCollision = unchecked((int)0xC0000035);
    private const int StatusSharingViolation = unchecked((int)0xC0000043);
    private const int ErrorInvalidFunction = 1;
    private const int ErrorSharingViolation = 32;
    private const int ErrorHandleEof = 38;
    private const int ErrorNotSupported = 50;
    private const int ErrorFileExists = 80;
    private const int ErrorInvalidParameter = 87;
    private const int ErrorAlreadyExists = 183;
    private const int ErrorMoreData = 234;
    private const int FileBasicInfoClass = 0;
    private const int FileStandardInfoClass = 1;
    private const int FileRenameInformationClass = 10;
    private const int FileDispositionInfoClass = 4;
    private const int FileStreamInfoClass = 7;
    private const int FileDispositionInfoExClass = 21;
    private const uint FileDispositionFlagDelete = 0x1;
    private const uint FileDispositionFlagPosixSemantics = 0x2;
    private const uint FileDispositionFlagIgnoreReadOnly = 0x10;

    internal static TimeSpan InUseWait { get; set; } = TimeSpan.FromSeconds(2);

    // Cleared once a filesystem refuses OBJ_DONT_REPARSE.
    private static bool _dontReparseSupported = true;

    // Opens the regular file at path whose final component is not a link, or the link itself when itself is true. directory
    // opens a directory (backup semantics) rather than a file; a volume root is outside its subject. While an opening share
    // conflict holds, the opening is retried until the InUseWait deadline, and the last conflict is thrown when it runs out.
    public static SafeFileHandle Open(string path, uint access, FileShare share, bool directory = false, bool itself = true)
    {
        SafeFileHandle? opened = null;
        IOException? inUse = null;
        TryWhileInUse(() =>
        {
            try
            {
                opened = OpenOnce(path, access, share, directory, itself);
                return true;
            }
            catch (IOException ex) when (ex.HResult == SharingViolationHResult)
            {
                inUse = ex;
                return false;
            }
        });
        return opened ?? throw inUse!;
    }

    // Runs attempt until it succeeds or the InUseWait deadline passes on a monotonic clock. Waits grow from 10 ms to 1 s.
    // Returns false when the deadline passes.
    private static bool TryWhileInUse(Func<bool> attempt)
    {
        var clock = Stopwatch.StartNew();
        var wait = 10;
        while (!attempt())
        {
            var remaining = InUseWait - clock.Elapsed;
            if (remaining <= TimeSpan.Zero)
                return false; // the window has passed with the opening still refused
            Thread.Sleep((int)Math.Min(wait, Math.Max(1, remaining.TotalMilliseconds)));
            wait = Math.Min(wait * 2, 1000);
        }
        return true;
    }

    private static SafeFileHandle OpenOnce(string path, uint access, FileShare share, bool directory, bool itself)
    {
        var full = FileSystemLinks.NormalizeWin32Path(path);
        var objectFlags = FileSynchronousIoNonAlert | FileNonDirectoryFile;
        if (directory)
            objectFlags = FileSynchronousIoNonAlert | FileDirectoryFile | FileOpenForBackupIntent;
        if (itself)
            objectFlags |= FileOpenReparsePoint;
        var deviceName = full.Length >= 3 && full[1] == ':' && full[2] == '\\' && char.IsAsciiLetter(full[0])
            ? "\\\\?\\" + full.Substring(0, 3)
            : null;
        if (deviceName is null)
            return OpenByName(full, access, share, directory, itself); // network form: no root device to reference by handle
        var relative = RelativeToRoot(full);
        if (relative.Length == 0)
            throw new IOException("A volume root is not opened as an item: " + path);
        using var root = CreateFileW(deviceName,
            FileTraverse | Synchronize,
            FileShareAll,
            IntPtr.Zero,
            OpenExisting,
            FileFlagBackupSemantics,
            IntPtr.Zero);
        if (root.IsInvalid)
            throw ExceptionFor(Marshal.GetLastWin32Error(), path);
        var attributeFlags = ObjCaseInsensitive | (_dontReparseSupported ? ObjDontReparse : 0);
        var status = CreateRelative(root, relative, access, (uint)share, objectFlags, attributeFlags, out var handle);
        if (status == StatusInvalidParameter && _dontReparseSupported)
        {
            handle.Dispose(); // latch off when the filesystem refuses OBJ_DONT_REPARSE
            status = CreateRelative(root, relative, access, (uint)share, objectFlags, ObjCaseInsensitive, out handle);
            if (status >= 0)
                _dontReparseSupported = false;
        }
        if (status < 0)
        {
            handle.Dispose();
            throw ExceptionFor(status == StatusReparsePointEncountered
                ? ErrorReparsePointEncountered
                : RtlNtStatusToDosError(status), path);
        }
        return handle;
    }

    // The part of the path below the volume root, without leading or repeated backslashes.
    internal static string RelativeToRoot(string fullPath)
    {
        var sb = new StringBuilder(fullPath.Length);
        foreach (var c in fullPath.AsSpan(3))
            if (c != '\\' || sb.Length != 0 && sb[^1] != '\\')
                sb.Append(c);
        return sb.ToString();
    }

    // Opens a data stream of an open item by name relative to the item handle, retrying while the stream is in use.
    public static SafeFileHandle OpenStream(SafeFileHandle item, string streamName, uint access)
    {
        var status = 0;
        SafeFileHandle? handle = null;
        TryWhileInUse(() =>
        {
            handle?.Dispose();
            status = CreateRelative(item, streamName, access, (uint)FileShare.Delete, FileSynchronousIoNonAlert | FileNonDirectoryFile, ObjCaseInsensitive, out handle);
            return status != StatusSharingViolation;
        });
        if (status < 0)
        {
            handle!.Dispose();
            throw ExceptionFor(RtlNtStatusToDosError(status), streamName);
        }
        return handle!;
    }

    // Network-form fallback (no drive letter to open a root from). FILE_FLAG_OPEN_REPARSE_POINT keeps the final component
    // from being followed; earlier components are not checked here.
    private static SafeFileHandle OpenByName(string path, uint access, FileShare share, bool directory, bool itself)
    {
        var handle = CreateFileW(FileSystemLinks.ExactPath(path),
            access | Synchronize,
            (uint)share,
            IntPtr.Zero,
            OpenExisting,
            (itself ? FileFlagOpenReparsePoint : 0) | (directory ? FileFlagBackupSemantics : 0),
            IntPtr.Zero);
        if (handle.IsInvalid)
            throw ExceptionFor(Marshal.GetLastWin32Error(), path);
        return handle;
    }

    public static FileAttributes GetAttributes(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandleEx(handle, FileBasicInfoClass, out FileBasicInfo info, Marshal.SizeOf<FileBasicInfo>()))
            throw ExceptionFor(Marshal.GetLastWin32Error(), default);
        return (FileAttributes)info.FileAttributes;
    }

    public static void SetAttributes(SafeFileHandle handle, FileAttributes attributes)
    {
        var flags = (uint)attributes & ContentAttributes;
        // zero would leave the attributes unchanged, so FILE_ATTRIBUTE_NORMAL (0x80) stands in when none is left
        var info = new FileBasicInfo { FileAttributes = flags == 0 ? (uint)FileAttributes.Normal : flags };
        if (!SetFileInformationByHandle(handle, FileBasicInfoClass, ref info, Marshal.SizeOf<FileBasicInfo>()))
            throw ExceptionFor(Marshal.GetLastWin32Error(), default);
    }

    public static (long Size, uint Links) GetSizeAndLinks(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandleEx(handle, FileStandardInfoClass, out FileStandardInfo info, Marshal.SizeOf<FileStandardInfo>()))
            throw ExceptionFor(Marshal.GetLastWin32Error(), default);
        return (info.EndOfFile, info.NumberOfLinks);
    }

    public static void Flush(SafeFileHandle handle)
    {
        if (!FlushFileBuffers(handle))
            throw ExceptionFor(Marshal.GetLastWin32Error(), default);
    }

    // Stream names of the item other than the main data stream. A filesystem without stream information answers an empty
    // list. The buffer grows on ERROR_MORE_DATA up to 16 MiB.
    public static List<string> GetStreamNames(SafeFileHandle handle)
    {
        var names = new List<string>();
        var bufferSize = 4096;
        while (true)
        {
            var buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                if (!GetFileInformationByHandleEx(handle, FileStreamInfoClass, buffer, bufferSize))
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error == ErrorMoreData && bufferSize < 16 * 1024 * 1024)
                    {
                        bufferSize *= 4;
                        continue;
                    }
                    // these errors mean the item has no stream information to report
                    return error is ErrorInvalidFunction or ErrorHandleEof or ErrorNotSupported or ErrorInvalidParameter
                        ? names
                        : throw ExceptionFor(error, default);
                }
                // FILE_STREAM_INFO: NextEntryOffset, StreamNameLength (bytes), StreamSize, StreamAllocationSize, name
                var offset = 0;
                while (true)
                {
                    var next = Marshal.ReadInt32(buffer, offset);
                    var nameLength = Marshal.ReadInt32(buffer, offset + 4);
                    var name = Marshal.PtrToStringUni(buffer + offset + 24, nameLength / 2);
                    if (!name.Equals("::$DATA", StringComparison.OrdinalIgnoreCase)) // the main stream is the item content, not an alternate one
                        names.Add(name);
                    if (next == 0)
                        return names;
                    offset += next;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    // Renames the item in its directory, retrying while it is in use. Returns false when the new name is already taken.
    public static bool TryRename(SafeFileHandle handle, string newName)
    {
        var nameBytes = Encoding.Unicode.GetBytes(newName);
        var nameOffset = IntPtr.Size * 2 + 4; // ReplaceIfExists, RootDirectory, FileNameLength, then FileName
        var size = nameOffset + nameBytes.Length + 2;
        var buffer = Marshal.AllocHGlobal(size); // zeroed so replaceIfExists/rootDirectory are false/null
        try
        {
            for (var i = 0; i < size; i++)
                Marshal.WriteByte(buffer, i, 0);
            Marshal.WriteInt32(buffer, IntPtr.Size * 2, nameBytes.Length);
            Marshal.Copy(nameBytes, 0, buffer + nameOffset, nameBytes.Length);
            var status = 0;
            TryWhileInUse(() =>
            {
                status = NtSetInformationFile(handle, out _, buffer, size, FileRenameInformationClass);
                return status != StatusSharingViolation;
            });
            if (status >= 0)
                return true;
            if (status == StatusObjectNameCollision)
                return false;
            throw ExceptionFor(RtlNtStatusToDosError(status), newName);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // Marks the item for deletion with POSIX semantics (also ignoring the read-only attribute when asked), retrying while
    // another handle blocks it. Without ignoreReadOnly, a lasting sharing conflict or a filesystem that refuses the extended
    // class falls back to the plain FILE_DISPOSITION_INFO.
    public static void MarkForDeletion(SafeFileHandle handle, bool ignoreReadOnly = false)
    {
        var dispositionEx = new FileDispositionInfoEx { Flags = FileDispositionFlagDelete | FileDispositionFlagPosixSemantics | (ignoreReadOnly ? FileDispositionFlagIgnoreReadOnly : 0) };
        var error = 0;
        TryWhileInUse(() =>
        {
            if (SetFileInformationByHandle(handle, FileDispositionInfoExClass, ref dispositionEx, 4))
            {
                error = 0;
                return true;
            }
            error = Marshal.GetLastWin32Error();
            return error != ErrorSharingViolation;
        });
        if (error == 0)
            return;
        if (error == ErrorSharingViolation && !ignoreReadOnly)
        {
            var info = new FileDispositionInfo { DeleteFile = 1 };
            if (!SetFileInformationByHandle(handle, FileDispositionInfoClass, ref info, Marshal.SizeOf<FileDispositionInfo>()))
                throw ExceptionFor(Marshal.GetLastWin32Error(), default);
            return;
        }
        if (error is ErrorInvalidFunction or ErrorNotSupported or ErrorInvalidParameter && !ignoreReadOnly)
        {
            var info = new FileDispositionInfo { DeleteFile = 1 };
            if (!SetFileInformationByHandle(handle, FileDispositionInfoClass, ref info, Marshal.SizeOf<FileDispositionInfo>()))
                throw ExceptionFor(Marshal.GetLastWin32Error(), default);
            return;
        }
        throw ExceptionFor(error, default);
    }

    // Maps a Win32 error to an exception; a reparse point met in the path gets its own message.
    private static Exception ExceptionFor(int error, string? path)
    {
        if (error == ErrorReparsePointEncountered)
            return new IOException("A junction, symbolic link or mount point in the path is not followed: " + path, unchecked((int)0x80070000) | error);
        return Marshal.GetExceptionForHR(unchecked(unchecked((int)0x80070000) | (error & 0xFFFF))) ?? new Win32Exception(error);
    }

    private static int CreateRelative(SafeFileHandle root, string name, uint access, uint share, uint options, uint attributes, out SafeFileHandle handle)
    {
        var namePtr = Marshal.StringToHGlobalUni(name);
        var unicodePtr = Marshal.AllocHGlobal(Marshal.SizeOf<UnicodeString>());
        var rootReferenced = false;
        try
        {
            root.DangerousAddRef(ref rootReferenced);
            Marshal.StructureToPtr(new UnicodeString
            {
                Length = (ushort)(name.Length * 2),
                MaximumLength = (ushort)(name.Length * 2 + 2),
                Buffer = namePtr,
            }, unicodePtr, false);
            var objectAttributes = new ObjectAttributes
            {
                Length = Marshal.SizeOf<ObjectAttributes>(),
                RootDirectory = root.DangerousGetHandle(),
                ObjectName = unicodePtr,
                Attributes = attributes,
            };
            return NtCreateFile(out handle, access | Synchronize, ref objectAttributes, out _,
                IntPtr.Zero, 0, share, FileOpen, options, IntPtr.Zero, 0);
        }
        finally
        {
            if (rootReferenced)
                root.DangerousRelease();
            Marshal.FreeHGlobal(unicodePtr);
            Marshal.FreeHGlobal(namePtr);
        }
    }

    [DllImport("ntdll.dll")]
    private static extern int NtCreateFile(out SafeFileHandle fileHandle, uint desiredAccess, ref ObjectAttributes objectAttributes,
        out IoStatusBlock ioStatusBlock, IntPtr allocationSize, uint fileAttributes, uint shareAccess, uint createDisposition, uint createOptions,
        IntPtr eaBuffer, uint eaLength);

    [DllImport("ntdll.dll")]
    private static extern int RtlNtStatusToDosError(int status);

    [DllImport("ntdll.dll")]
    private static extern int NtSetInformationFile(SafeFileHandle fileHandle, out IoStatusBlock ioStatusBlock, IntPtr fileInformation, int length, int fileInformationClass);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle hFile, int fileInformationClass, out FileBasicInfo lpFileInformation, int dwBufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle hFile, int fileInformationClass, out FileStandardInfo lpFileInformation, int dwBufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle hFile, int fileInformationClass, IntPtr lpFileInformation, int dwBufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle hFile, int fileInformationClass, ref FileBasicInfo lpFileInformation, int dwBufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle hFile, int fileInformationClass, ref FileDispositionInfo lpFileInformation, int dwBufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle hFile, int fileInformationClass, ref FileDispositionInfoEx lpFileInformation, int dwBufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle hFile, int fileInformationClass, IntPtr lpFileInformation, int dwBufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle hFile);

    private struct FileBasicInfo
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
    }

    private struct FileStandardInfo
    {
        public long AllocationSize;
        public long EndOfFile;
        public uint NumberOfLinks;
        public byte DeletePending;
        public byte Directory;
    }

    private struct FileDispositionInfo
    {
        public byte DeleteFile;
    }

    private struct FileDispositionInfoEx
    {
        public uint Flags;
    }

    private struct IoStatusBlock
    {
        public IntPtr Status;
        public IntPtr Information;
    }

    private struct ObjectAttributes
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    private struct UnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }
}
