using System.Runtime.CompilerServices;


namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// Describes why a <see cref="IFileStore"/> destination can not be reached.
/// </summary>
public enum DestinationProbeFailure
{
	/// <summary>The destination is reachable; no failure.</summary>
	None,

	/// <summary>A failure occured, but the cause can not be determined.</summary>
	Unknown,

	/// <summary>The destination did not respond in time.</summary>
	Timeout,

	/// <summary>The destination can not be reached at all (offline, DNS, host down).</summary>
	Unreachable,

	/// <summary>The destination is protected by a certificate that could not be validated.</summary>
	CertificateError,

	/// <summary>The destination rejected the provided credentials.</summary>
	AuthenticationFailed,

	/// <summary>The destination does not exist.</summary>
	NotFound,

	/// <summary>The destination exists but the credentials may not write to it.</summary>
	NoWritePermission,

	/// <summary>The destination is full and holds no room for the operation.</summary>
	QuotaExceeded,
}

/// <summary>
/// Reports the progress of an ongoing file operation.
/// </summary>
/// <param name="bytesTransferred">The number of bytes transferred so far.</param>
/// <param name="totalBytes">The total number of bytes to transfer.</param>
/// <returns>True to continue the operation, false to request cancellation.</returns>
public delegate bool FileStoreProgress(long bytesTransferred, long totalBytes);

/// <summary>
/// A backend independent view on the file operations used by the copying and search infrastructure.
/// </summary>
/// <remarks>
/// All paths are relative to the store root.
/// </remarks>
public interface IFileStore : IDisposable
{
	/// <summary>
	/// The store root.
	/// </summary>
	string Root
	{
		// All path parameters of this interface and the interfaces derived from it resolve against
		// this value. The interface offers no setter, so callers can not move a store to another
		// root through it.
		get;
	}


	/// <summary>
	/// True when the store is located on the local file system.
	/// </summary>
	bool IsLocalFileSystem
	{
		// This flag only describes the store side. Every localSourcePath parameter is a full local
		// path, whatever the value here.
		get;
	}


	/// <summary>
	/// True when a written file carries its last write time to the store; used to preserve the
	/// change time of copied files.
	/// </summary>
	bool PreservesTimestamps
	{
		// This covers only what a write carries along on its own. Setting the time afterwards goes
		// through SetLastWriteTimeUtc, and this flag says nothing about that member.
		get;
	}


	/// <summary>
	/// True when the store organizes entries in real directories; used to preserve empty directories in backups.
	/// </summary>
	bool HasRealDirectories
	{
		// Enumerate returns file entries only, so a directory without files never shows up in a
		// listing, whatever the value here. Only this flag tells a backup whether creating an
		// empty directory in the store will keep it.
		get;
	}


	/// <summary>
	/// Verifies that the store is reachable and the root exists.
	/// </summary>
	/// <param name="cancellationToken">A cancellation token.</param>
	void EnsureAvailable(CancellationToken cancellationToken = default);


	/// <summary>
	/// Checks whether a file exists.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>True if the file exists.</returns>
	bool FileExists(string relativePath, CancellationToken cancellationToken = default);


	/// <summary>
	/// Checks whether a directory exists.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>True if the directory exists.</returns>
	bool DirectoryExists(string relativePath, CancellationToken cancellationToken = default);


	/// <summary>
	/// Creates a directory.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	void CreateDirectory(string relativePath, CancellationToken cancellationToken = default);


	/// <summary>
	/// Gets a single entry by path.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>The entry.</returns>
	FileStoreEntry GetEntry(string relativePath, CancellationToken cancellationToken = default);


	/// <summary>
	/// Enumerates the files of a directory.
	/// </summary>
	/// <param name="relativePath">The path to the directory, relative to the store root.</param>
	/// <param name="recursive">True to enumerate files in all sub directories.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>The entries of the files.</returns>
	IEnumerable<FileStoreEntry> Enumerate(string relativePath, bool recursive, CancellationToken cancellationToken = default);


	/// <summary>
	/// Writes a file by copying the content of a local file.
	/// </summary>
	/// <param name="localSourcePath">The full path of a file on the local file system.</param>
	/// <param name="relativeTargetPath">The path, relative to the store root, to write to.</param>
	/// <param name="overwrite">Overwrite an existing file.</param>
	/// <param name="progress">An optional progress callback.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	void WriteFile(string localSourcePath, string relativeTargetPath, bool overwrite, FileStoreProgress progress = null, CancellationToken cancellationToken = default);


	/// <summary>
	/// Writes a file with the provided content.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="content">The file content.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	void WriteBytes(string relativePath, byte[] content, CancellationToken cancellationToken = default);


	/// <summary>
	/// Opens an existing file for reading; the caller must dispose the returned stream.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>The opened stream.</returns>
	Stream OpenRead(string relativePath, CancellationToken cancellationToken = default);


	/// <summary>
	/// Deletes a file.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	void DeleteFile(string relativePath, CancellationToken cancellationToken = default);


	/// <summary>
	/// Deletes a directory.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="recursive">Delete the content of the directory as well.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	void DeleteDirectory(string relativePath, bool recursive, CancellationToken cancellationToken = default);


	/// <summary>
	/// Moves a file or a directory to a new path.
	/// </summary>
	/// <param name="relativeSourcePath">The source path, relative to the store root.</param>
	/// <param name="relativeTargetPath">The target path, relative to the store root.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	void Move(string relativeSourcePath, string relativeTargetPath, CancellationToken cancellationToken = default);


	/// <summary>
	/// Sets the last write time of a file or a directory.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="lastWriteTimeUtc">The last write time, in UTC.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	void SetLastWriteTimeUtc(string relativePath, DateTime lastWriteTimeUtc, CancellationToken cancellationToken = default);


	/// <summary>
	/// Gets the capacity of the store, if it can be determined.
	/// </summary>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>A tuple with the total and the free space in bytes; null when unknown.</returns>
	(long TotalBytes, long FreeBytes)? GetCapacity(CancellationToken cancellationToken = default);
}


/// <summary>
/// A <see cref="IFileStore"/> that supports SHA-256 checksums.
/// </summary>
public interface IChecksummedFileStore : IFileStore
{
	/// <summary>
	/// Writes a file and calculates its SHA-256 checksum.
	/// </summary>
	/// <param name="localSourcePath">The full path of a file on the local file system.</param>
	/// <param name="relativeTargetPath">The path, relative to the store root, to write to.</param>
	/// <param name="overwrite">Overwrite an existing file.</param>
	/// <param name="progress">An optional progress callback.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>The SHA-256 checksum.</returns>
	string WriteFileWithSha256(string localSourcePath, string relativeTargetPath, bool overwrite, FileStoreProgress progress = null, CancellationToken cancellationToken = default);


	/// <summary>
	/// Gets the stored SHA-256 checksum of a file.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>The SHA-256 checksum.</returns>
	string GetStoredSha256(string relativePath, CancellationToken cancellationToken = default);
}
