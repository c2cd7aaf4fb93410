using System.Net;
using System.Net.Http;

namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// Treats the endpoint's provider as a whole: its own list of buckets is the root.
/// </summary>
/// <remarks>
/// <para>
/// The root browsed this way is the provider's namespace, not one bucket's:
/// empty path is the list of buckets, <c>bucket\key</c> a file or folder inside
/// a bucket, and the bucket itself a folder. Buckets themselves are not created,
/// renamed or deleted through this store. This lets a provider be navigated
/// without a bucket being configured first.
/// </para>
/// <para>
/// A bucket's region doesn't have to be the endpoint's one — you log into one
/// provider and the buckets behind that account can live anywhere — so each
/// bucket gets its own store with the region its own provider reports. The
/// provider is asked once which buckets exist, and which region each belongs
/// to, and the answer is then reused. Each bucket's store is kept for reuse.
/// </para>
/// </remarks>
public sealed class S3ServiceFileStore : IResumableFileStore, IChecksummedFileStore, IFolderOperations, IArchiveOperations
{
	// The credentials and the default region, not the bucket.
	private readonly StorageEndpoint _endpoint;
	private readonly Func<HttpMessageHandler?> _handlers;

	// The list of buckets.
	private readonly S3FileStore _service;
	private readonly Dictionary<string, S3FileStore> _buckets = new(StringComparer.Ordinal);

	// Each bucket's region, as the provider's own list of them said.
	private readonly Dictionary<string, string> _regions = new(StringComparer.Ordinal);
	private bool _bucketsListed;

	public S3ServiceFileStore(StorageEndpoint endpoint)
		: this(endpoint, static () => null)
	{
	}

	/// <summary>
	/// Exposed so that the HTTP client actually used — and with it its TLS pinning —
	/// can be inspected by the tests without the network.
	/// </summary>
	internal S3ServiceFileStore(StorageEndpoint endpoint, Func<HttpMessageHandler?> handlers)
	{
		ArgumentNullException.ThrowIfNull(endpoint);

		// Neither one: the bucket varies per path and the region with it.
		_endpoint = endpoint with
		{
			BucketName = string.Empty,
			Prefix = string.Empty,
		};

		_handlers = handlers ?? throw new ArgumentNullException(nameof(handlers));
		_service = S3FileStore.ForService(_endpoint, _handlers());
	}

	public string Root => _service.Root;
	public bool IsLocalFileSystem => false;
	public bool PreservesTimestamps => false;
	public bool HasRealDirectories => false;

	public void EnsureAvailable(CancellationToken cancellationToken = default) => ListBuckets(cancellationToken);

	public bool FileExists(string relativePath, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = Split(relativePath);
		return key.Length > 0 && Bucket(bucket, cancellationToken).FileExists(key, cancellationToken);
	}

	public bool DirectoryExists(string relativePath, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = Split(relativePath);
		if (bucket.Length == 0) return true;

		// A bucket is a folder; whether it is there only the bucket itself can say.
		if (key.Length == 0) return BucketExists(bucket, cancellationToken);
		return Bucket(bucket, cancellationToken).DirectoryExists(key, cancellationToken);
	}

	public void CreateDirectory(string relativePath, CancellationToken cancellationToken = default)
	{ }

	public FileStoreEntry? GetEntry(string relativePath, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = Split(relativePath);

		if (bucket.Length == 0)
			return new FileStoreEntry(string.Empty, true, 0L, DateTime.MinValue);

		if (key.Length == 0)
			return BucketExists(bucket, cancellationToken)
				? new FileStoreEntry(bucket, true, 0L, DateTime.MinValue)
				: null;

		return InBucket(bucket, Bucket(bucket, cancellationToken).GetEntry(key, cancellationToken));
	}

	public IEnumerable<FileStoreEntry> Enumerate(string relativePath, bool recursive, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = Split(relativePath);

		if (bucket.Length > 0)
			return Bucket(bucket, cancellationToken)
				.Enumerate(key, recursive, cancellationToken)
				.Select(entry => InBucket(bucket, entry)!);

		var buckets = ListBuckets(cancellationToken);
		if (!recursive)
			return buckets.Select(b => new FileStoreEntry(b.Name, true, 0L, b.CreatedUtc));

		// Flattened: a browser wants the whole tree in one call, and they are few.
		return buckets.SelectMany(b => Bucket(b.Name, cancellationToken)
			.Enumerate(string.Empty, true, cancellationToken)
			.Select(entry => InBucket(b.Name, entry)!));
	}

	public void WriteFile(string localSourcePath, string relativeTargetPath, bool overwrite,
		FileStoreProgress? progress = null, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = ObjectPath(relativeTargetPath);
		Bucket(bucket, cancellationToken).WriteFile(localSourcePath, key, overwrite, progress, cancellationToken);
	}

	// ---- the same operations, against the bucket the path names ----

	public void WriteFile(string localSourcePath, string relativeTargetPath, bool overwrite,
		string? storageClass, FileStoreProgress? progress = null, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = ObjectPath(relativeTargetPath);
		Bucket(bucket, cancellationToken).WriteFile(localSourcePath, key, overwrite, storageClass, progress, cancellationToken);
	}

	public string WriteFileWithSha256(string localSourcePath, string relativeTargetPath, bool overwrite,
		FileStoreProgress? progress = null, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = ObjectPath(relativeTargetPath);
		return Bucket(bucket, cancellationToken).WriteFileWithSha256(localSourcePath, key, overwrite, progress, cancellationToken);
	}

	public string WriteFileResumable(string localSourcePath, string relativeTargetPath, bool overwrite,
		UploadResume resume, FileStoreProgress? progress = null, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = ObjectPath(relativeTargetPath);
		return Bucket(bucket, cancellationToken)
			.WriteFileResumable(localSourcePath, key, overwrite, resume, progress, cancellationToken);
	}

	public string? GetStoredSha256(string relativePath, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = ObjectPath(relativePath);
		return Bucket(bucket, cancellationToken).GetStoredSha256(key, cancellationToken);
	}

	public void WriteBytes(string relativePath, byte[] content, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = ObjectPath(relativePath);
		Bucket(bucket, cancellationToken).WriteBytes(key, content, cancellationToken);
	}

	public Stream OpenRead(string relativePath, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = ObjectPath(relativePath);
		return Bucket(bucket, cancellationToken).OpenRead(key, cancellationToken);
	}

	public void DeleteFile(string relativePath, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = ObjectPath(relativePath);
		Bucket(bucket, cancellationToken).DeleteFile(key, cancellationToken);
	}

	public void DeleteDirectory(string relativePath, bool recursive, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = FolderPath(relativePath);
		Bucket(bucket, cancellationToken).DeleteDirectory(key, recursive, cancellationToken);
	}

	public void Move(string relativeSourcePath, string relativeTargetPath, CancellationToken cancellationToken = default)
	{
		var (sourceBucket, sourceKey) = ObjectPath(relativeSourcePath);
		var (targetBucket, targetKey) = ObjectPath(relativeTargetPath);
		Bucket(sourceBucket, cancellationToken).MoveTo(Bucket(targetBucket, cancellationToken), sourceKey, targetKey, cancellationToken);
	}

	public void SetLastWriteTimeUtc(string relativePath, DateTime lastWriteTimeUtc, CancellationToken cancellationToken = default)
	{
	}

	public (long TotalBytes, long FreeBytes)? GetCapacity(CancellationToken cancellationToken = default) => null;

	public int AbortIncompleteUploads(TimeSpan olderThan, CancellationToken cancellationToken = default)
		=> ListBuckets(cancellationToken).Sum(b => Bucket(b.Name, cancellationToken).AbortIncompleteUploads(olderThan, cancellationToken));

	public void CreateFolder(string relativePath, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = FolderPath(relativePath);
		Bucket(bucket, cancellationToken).CreateFolder(key, cancellationToken);
	}

	public void MoveFolder(string relativeSourcePath, string relativeTargetPath,
		FileStoreProgress? progress = null, CancellationToken cancellationToken = default)
	{
		var (sourceBucket, sourceKey) = FolderPath(relativeSourcePath);
		var (targetBucket, targetKey) = FolderPath(relativeTargetPath);
		Bucket(sourceBucket, cancellationToken).MoveFolderTo(Bucket(targetBucket, cancellationToken), sourceKey, targetKey, progress, cancellationToken);
	}

	public void DeleteFolder(string relativePath, FileStoreProgress? progress = null, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = FolderPath(relativePath);
		Bucket(bucket, cancellationToken).DeleteFolder(key, progress, cancellationToken);
	}

	public RestoreRequestResult RequestRestore(string relativePath, RestoreTier tier,
		int? days, CancellationToken cancellationToken = default)
	{
		var (bucket, key) = ObjectPath(relativePath);
		return Bucket(bucket, cancellationToken).RequestRestore(key, tier, days, cancellationToken);
	}

	public void Dispose()
	{
		foreach (var store in _buckets.Values)
			store.Dispose();
		_buckets.Clear();
		_service.Dispose();
	}

	// ---- the buckets of the provider ----

	private List<S3FileStore.S3Bucket> ListBuckets(CancellationToken cancellationToken)
	{
		var found = _service.ListBuckets(cancellationToken);
		_bucketsListed = true;

		foreach (var bucket in found)
			if (bucket.Region is not null)
				_regions[bucket.Name] = bucket.Region;

		return found;
	}

	/// <summary>
	/// The store for one bucket, in that bucket's own region.
	/// </summary>
	/// <remarks>
	/// If the list of buckets can't be had — unlike a single bucket, listing a
	/// provider's buckets is something it isn't certain to allow — the endpoint's
	/// own region is used, which is where it lives in the usual, single-region
	/// setup.
	/// </remarks>
	private S3FileStore Bucket(string name, CancellationToken cancellationToken)
	{
		if (_buckets.TryGetValue(name, out var store)) return store;

		if (!_bucketsListed)
		{
			_bucketsListed = true;
			try { ListBuckets(cancellationToken); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException)
			{ }
		}

		var region = _regions.TryGetValue(name, out var located) ? located : _endpoint.Region;

		store = new S3FileStore(_endpoint with
		{
			BucketName = name,
			Region = region,
		}, _handlers());

		_buckets[name] = store;
		return store;
	}

	/// <summary>
	/// Whether a bucket is really there — and, to find that out, being asked for it.
	/// </summary>
	private bool BucketExists(string name, CancellationToken cancellationToken)
	{
		try
		{
			Bucket(name, cancellationToken).EnsureAvailable(cancellationToken);
			return true;
		}
		catch (FileStoreException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
		{
			return false;
		}
	}

	// The first segment of a path is the bucket, the rest the key within it.
	private static (string Bucket, string Key) Split(string? relativePath)
	{
		var normalized = (relativePath ?? string.Empty).Replace('/', '\\').Trim('\\');
		var slash = normalized.IndexOf('\\');

		return slash < 0
			? (normalized, string.Empty)
			: (normalized[..slash], normalized[(slash + 1)..]);
	}

	// An object always lies inside a bucket: a path that names no key can't be a file.
	private static (string Bucket, string Key) ObjectPath(string? relativePath)
	{
		var (bucket, key) = Split(relativePath);

		if (key.Length == 0)
			throw new FileStoreBucketException(bucket.Length == 0
				? "The list of buckets holds no files."
				: $"'{bucket}' is a bucket, not a file.");

		return (bucket, key);
	}

	// A folder always lies inside a bucket: buckets themselves are not changed here.
	private static (string Bucket, string Key) FolderPath(string? relativePath)
	{
		var (bucket, key) = Split(relativePath);

		if (key.Length == 0)
			throw new FileStoreBucketException(bucket.Length == 0
				? "The list of buckets cannot be changed."
				: $"'{bucket}' is a bucket: buckets are created, renamed and deleted with the provider's own tools.");

		return (bucket, key);
	}

	private static FileStoreEntry? InBucket(string? bucket, FileStoreEntry? entry)
		=> entry is null ? null : entry with { RelativePath = bucket + '\\' + entry.RelativePath };
}
