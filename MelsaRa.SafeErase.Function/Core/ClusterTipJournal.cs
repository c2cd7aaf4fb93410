using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Logging = MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Core;

// A wipe of the tips makes a file longer than it was for a while. If the process is
// killed before the original length is restored, the file stays extended. Before the
// writing starts, one line describing the file is written to a hidden journal in the
// root of the drive. The journal is removed once the length is back where it was, so
// a journal that is still there marks a file that has to be shrunk back.
internal sealed class ClusterTipJournal : IDisposable
{
	private const string Prefix = ".oose_tips_";
	private const string Version = "1";
	private const long MaxTipSize = 2 * 1024 * 1024;

	private static readonly Regex JournalName = new(@"^\.oose_tips_[0-9a-f]{32}\.tmp$", RegexOptions.CultureInvariant);

	private readonly FileStream _stream;
	public string FilePath { get; }

	private ClusterTipJournal(string filePath, FileStream stream) { FilePath = filePath; _stream = stream; }

	public static ClusterTipJournal? TryCreate(string volumeRoot)
	{
		var fileName  = Prefix + Guid.NewGuid().ToString("N") + ".tmp";
		var filePath = Path.Combine(volumeRoot, fileName);
		try
		{
			// The handle stays open so that nothing else can write into the journal.
			// WriteThrough, so that each line reaches the disk at once.
			var stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write,
				FileShare.Read, 4096, FileOptions.WriteThrough);
			try { File.SetAttributes(filePath, FileAttributes.Hidden); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* irrelevant, the dot is enough */ }
			return new ClusterTipJournal(filePath, stream);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Logging.Log?.Warning("Cluster tips: no journal in {0}, an interrupted wipe cannot be repaired: {1}", volumeRoot, ex.Message);
			return null;
		}
	}

	public void Record(string streamPath, uint volumeSerial, ulong fileIndex, long size, long extendedSize)
	{
		var fields = new[] { Version, volumeSerial.ToString(CultureInfo.InvariantCulture), fileIndex.ToString(CultureInfo.InvariantCulture),
			size.ToString(CultureInfo.InvariantCulture), extendedSize.ToString(CultureInfo.InvariantCulture), streamPath };
		var text = string.Join('\t', fields);

		var line = Encoding.UTF8.GetBytes(text);

		_stream.Position = 0;
		_stream.Write(line);
		_stream.SetLength(line.Length);
		_stream.Flush(true);
	}
	
	internal void CloseAsIfTheProcessEnded() => _stream.Dispose();

	public void Dispose()
	{
		_stream.Dispose();
		try
		{
			File.SetAttributes(FilePath, FileAttributes.Normal);
			File.Delete(FilePath);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Logging.Log?.Warning("Cluster tips: journal {0} not deleted: {1}", FilePath, ex.Message);
		}
	}

	// Almost all of the time there are none. A journal that is still there belongs to a
	// wipe that did not get to the end, so the file it names is shrunk back to its
	// original length and the journal is deleted.
	public static int RepairIn(string volumeRoot) => RepairIn(volumeRoot, IsTrusted);

	internal static int RepairIn(string volumeRoot, Func<FileInfo, bool> isTrusted)
	{
		var repaired = 0;
		foreach (var journal in new DirectoryInfo(volumeRoot).EnumerateFiles(Prefix + "*.tmp"))
		{
			if (!JournalName.IsMatch(journal.Name) || (journal.Attributes & FileAttributes.ReparsePoint) != 0) continue;

			if (!isTrusted(journal))
			{
				Logging.Log?.Warning("Cluster tips: journal {0} is not owned by SYSTEM or the administrators and is ignored", journal.FullName);
				continue;
			}

			try
			{
				if (TryParse(File.ReadAllText(journal.FullName, Encoding.UTF8), out var entry) && IsOnSameVolume(journal, entry) && Repair(entry)) repaired++;
				journal.Attributes = FileAttributes.Normal;
				journal.Delete();
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
			{
				Logging.Log?.Warning("Cluster tips: journal {0} not processed: {1}", journal.FullName, ex.Message);
			}
		}
		return repaired;
	}

	internal static bool TryParse(string text, out Entry entry)
	{
		entry = default;
		var fields = text.Split('\t', 6);
		if (fields.Length != 6 || fields[0] != Version) return false;
		if (!uint.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var volume)) return false;
		if (!ulong.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var index)) return false;
		if (!long.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out var size)) return false;
		if (!long.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out var extended)) return false;
		// A real tip is shorter than the maximum; anything else is a corrupt journal.
		if (extended <= size || extended - size >= MaxTipSize) return false;
		if (!Path.IsPathFullyQualified(fields[5])) return false;
		entry = new Entry(volume, index, size, extended, fields[5]);
		return true;
	}

	private static bool Repair(Entry entry)
	{
		FileStream stream;
		try { stream = new FileStream(entry.StreamPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
		catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }

		using (stream)
		{
			var (volume, index) = ClusterTipWiper.GetFileIdentity(stream.SafeFileHandle);
			if (volume != entry.VolumeSerial || index != entry.FileIndex || stream.Length != entry.ExtendedSize) return false;
			ClusterTipWiper.KeepFileTimes(stream.SafeFileHandle);
			// Back to the length the file had before the cluster tips were added.
			stream.SetLength(entry.Size);
		}
		Logging.Log?.Info("Cluster tips: {0} shrunk back from {1} to {2} bytes after an interrupted wipe", entry.StreamPath, entry.ExtendedSize, entry.Size);
		return true;
	}

	// The journal is stored in the root directory of the drive. A file that names a path
	// somewhere else gets that file truncated, so the journal has to be owned by SYSTEM or
	// the administrators. FAT and exFAT have no owner at all and are accepted.
	private static bool IsTrusted(FileInfo journal)
	{
		try
		{
			var owner = journal.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
			if (owner is not null &&
			    (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
				return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or PlatformNotSupportedException) { }

		try
		{
			var format = new System.IO.DriveInfo(journal.Directory!.Root.FullName).DriveFormat;
			return format.StartsWith("FAT", StringComparison.OrdinalIgnoreCase) || format.Equals("exFAT", StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return false; }
	}

	// The file named by a journal must be on the same volume as the journal itself.
	private static bool IsOnSameVolume(FileInfo journal, Entry entry)
	{
		using var stream = new FileStream(journal.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		var (volume, _) = ClusterTipWiper.GetFileIdentity(stream.SafeFileHandle);
		return volume == entry.VolumeSerial;
	}

	internal readonly record struct Entry(uint VolumeSerial, ulong FileIndex, long Size, long ExtendedSize, string StreamPath);
}
