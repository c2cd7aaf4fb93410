using System.Buffers;


namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// The optional folder operations a <see cref="IFileStore"/> may support.
/// </summary>
public interface IFolderOperations
{
	/// <summary>
	/// Creates a folder.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	void CreateFolder(string relativePath, CancellationToken cancellationToken = default);

	/// <summary>
	/// Moves a folder including all of its children.
	/// </summary>
	/// <param name="relativeSourcePath">The source path, relative to the store root.</param>
	/// <param name="relativeTargetPath">The target path, relative to the store root.</param>
	/// <param name="progress">An optional progress callback.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	void MoveFolder(string relativeSourcePath, string relativeTargetPath, FileStoreProgress progress = null, CancellationToken cancellationToken = default);

	/// <summary>
	/// Deletes a folder including all of its files and subfolders.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="progress">An optional progress callback.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	void DeleteFolder(string relativePath, FileStoreProgress progress = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// The retrieval tier used when restoring an archived file.
/// </summary>
public enum RestoreTier
{
	/// <summary>Fastest and most expensive retrieval.</summary>
	Expedited,

	/// <summary>Standard retrieval.</summary>
	Standard,

	/// <summary>Lowest cost and slowest retrieval.</summary>
	Bulk,
}

/// <summary>
/// Optional operations for stores that place files into an archive storage class which has to be
/// restored before the file can be read.
/// </summary>
public interface IArchiveOperations
{
	/// <summary>
	/// Issues a restore request for the file at the given path.
	/// </summary>
	/// <param name="relativePath">The path, relative to the store root.</param>
	/// <param name="tier">The retrieval tier to use.</param>
	/// <param name="days">The number of days the restored copy is kept.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>The outcome of the request.</returns>
	RestoreRequestResult RequestRestore(string relativePath, RestoreTier tier, int? days, CancellationToken cancellationToken = default);

	/// <summary>
	/// Writes a file with an explicit storage class.
	/// </summary>
	/// <param name="localSourcePath">The full path of a file on the local file system.</param>
	/// <param name="relativeTargetPath">The path, relative to the store root, to write to.</param>
	/// <param name="overwrite">Overwrite an existing file.</param>
	/// <param name="storageClass">The storage class to upload with.</param>
	/// <param name="progress">An optional progress callback.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	void WriteFile(string localSourcePath, string relativeTargetPath, bool overwrite, string storageClass, FileStoreProgress progress = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// The outcome of <see cref="IArchiveOperations.RequestRestore"/>.
/// </summary>
public enum RestoreRequestResult
{
	/// <summary>A restore was started.</summary>
	Started,

	/// <summary>A restore was already in progress.</summary>
	AlreadyInProgress,

	/// <summary>The file is already restored.</summary>
	AlreadyRestored,
}

/// <summary>
/// An optional extension of <see cref="IChecksummedFileStore"/> that supports resuming interrupted file uploads.
/// </summary>
public interface IResumableFileStore : IChecksummedFileStore
{
	/// <summary>
	/// Writes a file like <see cref="IChecksummedFileStore.WriteFileWithSha256(string, string, bool, FileStoreProgress, CancellationToken)"/>
	/// so that an interrupted upload can be resumed with the help of <paramref name="resume"/>.
	/// </summary>
	/// <param name="localSourcePath">The full path of a file on the local file system.</param>
	/// <param name="relativeTargetPath">The path, relative to the store root, to write to.</param>
	/// <param name="overwrite">Overwrite an existing file.</param>
	/// <param name="resume">The resume state.</param>
	/// <param name="progress">An optional progress callback.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>The SHA-256 checksum.</returns>
	string WriteFileResumable(string localSourcePath, string relativeTargetPath, bool overwrite, UploadResume resume, FileStoreProgress progress = null, CancellationToken cancellationToken = default);

	/// <summary>
	/// Aborts incomplete uploads found in the store that are older than <paramref name="olderThan"/>.
	/// </summary>
	/// <param name="olderThan">Upload sessions older than this age are aborted.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>The number of aborted uploads.</returns>
	int AbortIncompleteUploads(TimeSpan olderThan, CancellationToken cancellationToken = default);
}
