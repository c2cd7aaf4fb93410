using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Logging = MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Core;

// The tip of a file is the part of its last cluster behind its end: it still holds what was there before.
// The file is made as long as its clusters for a moment, the tip is overwritten and the file is shrunk back.
// The times of the file are kept, and a journal (ClusterTipJournal) names the file while it is longer.
public static class ClusterTipWiper
{
	// Files this small may live in their file record (NTFS); they have no cluster of their own.
	private const long ResidentLimit = 1024;

	private const FileAttributes Skipped = FileAttributes.ReparsePoint | FileAttributes.Compressed | FileAttributes.Encrypted |
		FileAttributes.SparseFile | FileAttributes.Offline;

	public static (uint VolumeSerial, ulong FileIndex) GetFileIdentity(SafeFileHandle handle)
	{
		if (!GetFileInformationByHandle(handle, out var info))
			throw new Win32Exception(Marshal.GetLastWin32Error());
		return (info.VolumeSerialNumber, ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow);
	}

	// From now on, nothing done through this handle changes the times of the file.
	public static void KeepFileTimes(SafeFileHandle handle)
	{
		long keep = -1;
		if (!SetFileTime(handle, ref keep, ref keep, ref keep))
			throw new Win32Exception(Marshal.GetLastWin32Error());
	}

	// The files of the volume whose tips are wiped: not links, not compressed, sparse or encrypted, and not the files of this wipe.
	internal static List<string> FindFiles(string volumeRoot, long clusterSize, Func<string, bool> isOwnFile, Func<int, bool> progress)
	{
		var files = new List<string>();
		var folders = new Stack<DirectoryInfo>();
		folders.Push(new DirectoryInfo(volumeRoot));

		while (folders.Count > 0)
		{
			var folder = folders.Pop();
			try
			{
				foreach (var entry in folder.EnumerateFileSystemInfos())
				{
					if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 || isOwnFile(entry.FullName))
						continue;

					if (entry is DirectoryInfo directory)
						folders.Push(directory);
					else if (entry is FileInfo file && (file.Attributes & Skipped) == 0 && file.Length >= ResidentLimit && file.Length % clusterSize != 0)
						files.Add(file.FullName);
				}
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				Logging.Log?.Debug("Cluster tips: folder {0} not read: {1}", folder.FullName, ex.Message);
			}

			if (!progress(files.Count))
				break;
		}
		return files;
	}

	// Overwrites the tip of one file; false when the file cannot be opened for it (in use, no access).
	internal static bool WipeTip(string path, long clusterSize, IFillMethod fill, ClusterTipJournal? journal)
	{
		FileStream stream;
		try { stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Logging.Log?.Debug("Cluster tips: {0} skipped: {1}", path, ex.Message);
			return false;
		}

		using (stream)
		{
			KeepFileTimes(stream.SafeFileHandle);

			var size = stream.Length;
			var extended = (size + clusterSize - 1) / clusterSize * clusterSize;
			if (extended == size)
				return true;

			var (volume, index) = GetFileIdentity(stream.SafeFileHandle);
			journal?.Record(path, volume, index, size, extended);

			var tip = new byte[extended - size];
			fill.Fill(tip, 0, tip.Length);

			try
			{
				stream.SetLength(extended);
				stream.Position = size;
				stream.Write(tip);
				stream.Flush(flushToDisk: true);
			}
			finally
			{
				stream.SetLength(size);
				stream.Flush(flushToDisk: true);
			}
		}
		return true;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	private struct BY_HANDLE_FILE_INFORMATION
	{
		public uint FileAttributes;
		public long CreationTime;
		public long LastAccessTime;
		public long LastWriteTime;
		public uint VolumeSerialNumber;
		public uint FileSizeHigh;
		public uint FileSizeLow;
		public uint NumberOfLinks;
		public uint FileIndexHigh;
		public uint FileIndexLow;
	}

	[DllImport("kernel32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool GetFileInformationByHandle(SafeFileHandle file, out BY_HANDLE_FILE_INFORMATION information);

	[DllImport("kernel32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool SetFileTime(SafeFileHandle file, ref long creationTime, ref long lastAccessTime, ref long lastWriteTime);
}
