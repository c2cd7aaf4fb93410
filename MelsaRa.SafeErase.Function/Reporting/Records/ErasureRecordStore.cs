using System.IO;
using System.Globalization;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// The folder the erasure records and deletion notes of a computer are stored in, one file each, named so the chain finds them
	/// (<see cref="ErasureRecordChain.RecordFilePrefix"/>, <see cref="ErasureRecordChain.DeletionNoteFilePrefix"/>).
	/// </summary>
	public sealed class ErasureRecordStore
	{
		private readonly bool _mayCreate;

		/// <summary>
		/// The store under the machine's common application data folder, seen from a process that is not elevated: with
		/// <paramref name="rememberAdminFolder"/> the folder an administrator's process set up is used, when it exists; otherwise
		/// there is no store.
		/// </summary>
		/// <param name="rememberAdminFolder">Whether to use the folder set up by an elevated process.</param>
		public ErasureRecordStore(bool rememberAdminFolder)
		{
			Folder = rememberAdminFolder ? MachineFolder : null;
			_mayCreate = false;
		}

		/// <summary>The store in the given folder, created on <see cref="EnsureFolder"/>.</summary>
		/// <param name="folder">The folder.</param>
		public ErasureRecordStore(string folder)
		{
			Folder = Path.GetFullPath(folder ?? throw new ArgumentNullException(nameof(folder)));
			_mayCreate = true;
		}

		/// <summary>The store of this computer under the machine's common application data folder (an elevated process).</summary>
		public static ErasureRecordStore ForThisComputer()
		{
			return new ErasureRecordStore(MachineFolder);
		}

		/// <summary>The machine's folder of erasure records.</summary>
		private static string MachineFolder
		{
			get
			{
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
					Constants.PublisherRegistryPath, "ErasureRecords");
			}
		}

		/// <summary>The folder; <c>null</c> without a store.</summary>
		public string? Folder { get; }

		/// <summary>Whether records can be stored: a folder this process may create, or one that exists.</summary>
		public bool IsAvailable
		{
			get { return Folder != null && (_mayCreate || Directory.Exists(Folder)); }
		}

		/// <summary>Creates the folder when it is missing.</summary>
		/// <exception cref="InvalidOperationException">There is no store.</exception>
		public void EnsureFolder()
		{
			if (!IsAvailable)
			{
				throw new InvalidOperationException("This computer keeps no store of erasure records.");
			}

			Directory.CreateDirectory(Folder!);
		}

		/// <summary>Stores a sealed record; returns its path.</summary>
		public string Save(ErasureRecord record, byte[] content, string extension)
		{
			ArgumentNullException.ThrowIfNull(record);
			return Write(ErasureRecordChain.RecordFilePrefix + Stamp(record.Job.StartedUtc) + "_" + record.RecordId.ToString("N") + extension, content);
		}

		/// <summary>Stores a sealed deletion note; returns its path.</summary>
		public string Save(ErasureRecordDeletionNote note, byte[] content, string extension)
		{
			ArgumentNullException.ThrowIfNull(note);
			return Write(ErasureRecordChain.DeletionNoteFilePrefix + Stamp(note.DeletedUtc) + "_" + note.NoteId.ToString("N") + extension, content);
		}

		private static string Stamp(DateTime utc)
		{
			return utc.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
		}

		private string Write(string fileName, byte[] content)
		{
			ArgumentNullException.ThrowIfNull(content);
			EnsureFolder();

			// Written beside and moved into place, so the chain never reads a half-written file.
			string path = Path.Combine(Folder!, fileName);
			string temporary = path + ".tmp";
			File.WriteAllBytes(temporary, content);
			File.Move(temporary, path, overwrite: false);
			return path;
		}
	}
}
