using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace MelsaRa.Shared.Lib.Base.Storage;

public sealed class S3FileStore : IResumableFileStore, IChecksummedFileStore, IFolderOperations, IArchiveOperations
{
    /// <summary>Source files at least this big are shipped in several parts instead of one upload.</summary>
    public const long MultipartThreshold = 64L * 1024 * 1024;
    /// <summary>The size a multipart upload starts from; bigger source files raise it so that the whole source fits in <see cref="MaxParts"/> parts.</summary>
    public const int PartSize = 16 * 1024 * 1024;
    /// <summary>The most parts a multipart upload may consist of.</summary>
    public const int MaxParts = 10000;
    /// <summary>The biggest object the service accepts: five tebibytes.</summary>
    public const long MaxObjectSize = 5L * 1024 * 1024 * 1024 * 1024;
    /// <summary>The biggest object a single copy request may produce; anything larger is copied part by part.</summary>
    public const long MaxSingleCopySize = 5L * 1024 * 1024 * 1024;
    /// <summary>The minimum part size of a multipart copy.</summary>
    public const long CopyPartSize = 512L * 1024 * 1024;
    /// <summary>A part size is always a whole multiple of this granularity.</summary>
    private const long PartSizeGranularity = 8L * 1024 * 1024;
    /// <summary>The metadata header that carries the source file's last-write time.</summary>
    public const string LastWriteMetadataHeader = "x-amz-meta-oo-mtime";
    /// <summary>The metadata header that carries the source file's SHA-256.</summary>
    public const string Sha256MetadataHeader = "x-amz-meta-oo-sha256";
    /// <summary>The storage class an object has when the service names none.</summary>
    public const string StandardStorageClass = "STANDARD";

    /// <summary>The size a multipart upload uses for a source file of this length - 16 MiB, raised step-wise until <see cref="MaxParts"/> parts suffice.</summary>
    public static long PartSizeFor(long length) => PartSizeFor(length, MaxParts);

    internal static long PartSizeFor(long length, int maxParts)
    {
        if (length > MaxObjectSize)
            throw new FileStoreException($"S3 does not accept files larger than 5 TiB; this one has {length:N0} bytes.");
        var fitting = (length + maxParts - 1) / maxParts;
        return fitting <= PartSize ? PartSize : (fitting + PartSizeGranularity - 1) / PartSizeGranularity * PartSizeGranularity;
    }

    /// <summary>The size a multipart copy uses for an object of this length.</summary>
    public static long CopyPartSizeFor(long length) => Math.Max(CopyPartSize, PartSizeFor(length));

    public S3FileStore(StorageEndpoint endpoint) : this(endpoint, null) { } // lgtm[cs/local-not-disposed]

    internal S3FileStore(StorageEndpoint endpoint, HttpMessageHandler? handler) : this(endpoint, handler, false) { } // lgtm[cs/local-not-disposed]

    /// <summary>The most parts a multipart upload may consist of. A field rather than always the constant, so a test can demand part boundaries without shipping hundreds of megabytes through a unit test; production never leaves the constant.</summary>
    internal int PartLimit { get; set; } = MaxParts;

    private S3FileStore(StorageEndpoint endpoint, HttpMessageHandler? handler, bool service)
    {
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        // Each backup destination owns its store, so nothing is shared that would
        // have to be locked. A destination without a bucket is only meaningful as a
        // service, which is the one mode that never picks a bucket on its own.
        if (!service && string.IsNullOrWhiteSpace(endpoint.BucketName))
            throw new ArgumentException("An S3 destination needs a bucket name.", nameof(endpoint));

        _baseUri = service ? new Uri(ServiceLocation(endpoint) + "/") : BuildBucketUri(endpoint);
        _prefix = service ? string.Empty : NormalizePrefix(endpoint.Prefix);
        _region = ResolveInitialRegion(endpoint, _baseUri);

        if (handler is null)
        {
            var httpHandler = new HttpClientHandler();
            ServerCertificates.Apply(httpHandler, endpoint);
            handler = httpHandler;
        }
        _client = new HttpClient(handler)
        {
            // A per-request deadline is enforced through a watchdog, so the client
            // itself never times a request out mid-flight.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        _client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MelsaRa-Backup/1.0");
    }

    /// <summary>A store that speaks to the service through its own API - listing its buckets, nothing else.</summary>
    internal static S3FileStore ForService(StorageEndpoint endpoint, HttpMessageHandler? handler) => new(endpoint, handler, true);

    internal string BucketName => _endpoint.BucketName;

    private readonly StorageEndpoint _endpoint;
    private readonly HttpClient _client;
    private readonly Uri _baseUri;
    private readonly string _prefix;
    /// <summary>The region the requests are signed for. AWS locates a bucket from the host name alone, so a credential carries no region; once a service names the one a bucket lives in, the store locates it there from then on - otherwise every request draws the same try-again-with-this answer.</summary>
    private string _region;

    private const string InvalidObjectStateCode = "InvalidObjectState";

    // --- identification ---------------------------------------------------

    /// <summary>The identity of the destination: the bucket it is built around, under its prefix, at the service it talks to - a path a restore can be translated into and a listing recognised by.</summary>
    public string Root => string.IsNullOrEmpty(_prefix)
        ? _baseUri.ToString()
        : _baseUri.ToString().TrimEnd('/') + "/" + _prefix;

    public bool IsLocalFileSystem => false;
    private bool IsAws => _baseUri.Host.EndsWith(".amazonaws.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>The region the requests are signed for.</summary>
    public string Region => _region;
    public bool PreservesTimestamps => false;
    /// <summary>An object store has no directories of its own.</summary>
    public bool HasRealDirectories => false;

    // --- operations -------------------------------------------------------

    public void EnsureAvailable(CancellationToken cancellationToken = default)
    {
        // Inside a store built to talk to the service itself there is no bucket in
        // the path to listen for, so availability means the endpoint answers at all.
        var what = "HEAD " + _baseUri;
        var scopedToService = false; // only the first probe falls back to the service's own region
        while (true)
        {
            using var deadline = Deadline(cancellationToken);
            using var request = CreateRequest(HttpMethod.Head, BuildUri(string.Empty), AwsSignatureV4.Sha256OfEmpty);
            using var response = Send(request, deadline, what);
            if (response.IsSuccessStatusCode)
                return;
            if (!scopedToService && TryAdoptReportedRegion(response, deadline, what))
            {
                scopedToService = true; // the bucket is answered for in its own region now, and nowhere else may be asked
                continue;
            }
            Exception error = response.StatusCode switch
            {
                HttpStatusCode.NotFound => new FileStoreException(
                    $"The bucket '{_endpoint.BucketName}' does not exist at {_baseUri.Host}.", response.StatusCode),
                HttpStatusCode.Forbidden => new UnauthorizedAccessException(
                    $"Access to the bucket '{_endpoint.BucketName}' was refused - check the access key and secret."),
                HttpStatusCode.Unauthorized => new UnauthorizedAccessException(
                    $"The credentials for '{_baseUri.Host}' were rejected."),
                _ => new FileStoreException(
                    $"The S3 destination answered {(int)response.StatusCode} {response.ReasonPhrase}.", response.StatusCode)
            };
            throw error;
        }
    }

    public bool FileExists(string relativePath, CancellationToken cancellationToken = default)
    {
        var entry = GetEntry(relativePath, cancellationToken);
        return entry is not null && !entry.IsDirectory;
    }

    public bool DirectoryExists(string relativePath, CancellationToken cancellationToken = default)
    {
        var key = ToKey(relativePath);
        if (key.Length == 0)
            return true;
        foreach (var entry in ListObjects(key.TrimEnd('/') + "/", recursive: true, maxKeys: 1, cancellationToken: cancellationToken, includeFolderMarkers: true))
            return true;
        return false;
    }

    public void CreateDirectory(string relativePath, CancellationToken cancellationToken = default)
    {
        // An object store has no empty "folders"; a prefix exists as soon as an object
        // carries it. There is nothing to create and nothing to lose by waiting for the
        // first file that is written below it.
    }

    public FileStoreEntry? GetEntry(string relativePath, CancellationToken cancellationToken = default)
    {
        var key = ToKey(relativePath);
        if (key.Length == 0)
            return new FileStoreEntry(string.Empty, true, 0, DateTime.MinValue);

        var what = "HEAD " + key;
        using var deadline = Deadline(cancellationToken);
        using var request = CreateRequest(HttpMethod.Head, BuildUri(key), AwsSignatureV4.Sha256OfEmpty);
        using var response = Send(request, deadline, what);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        EnsureSuccess(response, what, deadline);
        var length = response.Content.Headers.ContentLength ?? 0;
        var lastWriteUtc = ReadLastWriteTime(response);
        var storageClass = HeaderValue(response, "x-amz-storage-class") ?? StandardStorageClass;
        var (restoreInProgress, restoredUntil) = StorageClasses.ParseRestoreHeader(HeaderValue(response, "x-amz-restore"));
        return new FileStoreEntry(ToRelativePath(key), false, length, lastWriteUtc)
        {
            ETag = ReadETag(response),
            StorageClass = storageClass,
            ArchiveStatus = HeaderValue(response, "x-amz-archive-status"),
            RestoreInProgress = restoreInProgress,
            RestoredUntilUtc = restoredUntil
        };
    }

    public IEnumerable<FileStoreEntry> Enumerate(string relativePath, bool recursive, CancellationToken cancellationToken = default)
    {
        var key = ToKey(relativePath);
        var prefix = key.Length == 0 ? _prefix : key.TrimEnd('/') + "/";
        return ListObjects(prefix, recursive, 0, cancellationToken);
    }

    public void WriteFile(string localSourcePath, string relativeTargetPath, bool overwrite, FileStoreProgress? progress = null, CancellationToken cancellationToken = default) => WriteFileWithSha256(localSourcePath, relativeTargetPath, overwrite, progress, cancellationToken);

    public string WriteFileWithSha256(string localSourcePath, string relativeTargetPath, bool overwrite, FileStoreProgress? progress = null, CancellationToken cancellationToken = default) =>
        WriteFileInClass(localSourcePath, relativeTargetPath, overwrite, null, progress, cancellationToken);

    public void WriteFile(string localSourcePath, string relativeTargetPath, bool overwrite, string? storageClass, FileStoreProgress? progress = null, CancellationToken cancellationToken = default) =>
        WriteFileInClass(localSourcePath, relativeTargetPath, overwrite, storageClass, progress, cancellationToken);

    private string WriteFileInClass(string localSourcePath, string relativeTargetPath, bool overwrite, string? storageClass, FileStoreProgress? progress, CancellationToken cancellationToken)
    {
        if (!overwrite && FileExists(relativeTargetPath, cancellationToken))
            throw new IOException($"The object '{ToKey(relativeTargetPath)}' already exists.");

        var source = new FileInfo(localSourcePath);
        if (!source.Exists)
            throw new FileNotFoundException("The file to upload does not exist.", localSourcePath);

        if (source.Length < MultipartThreshold)
            return UploadSingle(source, relativeTargetPath, progress, cancellationToken, storageClass);
        return UploadMultipart(source, relativeTargetPath, progress, cancellationToken, null, storageClass);
    }

    public string? WriteFileResumable(
        string localSourcePath,
        string relativeTargetPath,
        bool overwrite,
        UploadResume resume,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (resume is null) throw new ArgumentNullException(nameof(resume));
        if (!overwrite && FileExists(relativeTargetPath, cancellationToken))
            throw new IOException($"The object '{ToKey(relativeTargetPath)}' already exists.");

        var source = new FileInfo(localSourcePath);
        if (!source.Exists)
            throw new FileNotFoundException("The file to upload does not exist.", localSourcePath);

        if (source.Length >= MultipartThreshold)
            return UploadMultipart(source, relativeTargetPath, progress, cancellationToken, resume);

        var sha = UploadSingle(source, relativeTargetPath, progress, cancellationToken);
        // A single shipment has nothing to continue. A multipart upload of this file
        // from an earlier run must not survive it either: its parts sit on the service
        // as storage that is billed, and the only thing that ever removes an
        // unfinished upload is an abort.
        var previous = resume.Previous;
        if (previous is not null && previous.Key == ToKey(relativeTargetPath))
            TryAbortMultipart(previous.Key, previous.UploadId);
        resume.Save(null);
        return sha;
    }

    public string? GetStoredSha256(string relativePath, CancellationToken cancellationToken = default)
    {
        var key = ToKey(relativePath);
        var what = "HEAD " + key;
        using var deadline = Deadline(cancellationToken);
        using var request = CreateRequest(HttpMethod.Head, BuildUri(key), AwsSignatureV4.Sha256OfEmpty);
        using var response = Send(request, deadline, what);
        EnsureSuccess(response, what, deadline, missingIsNotFound: true);
        if (!response.Headers.TryGetValues(Sha256MetadataHeader, out var values))
            return null;
        foreach (var value in values)
        {
            var candidate = value.Trim().ToLowerInvariant();
            if (candidate.Length > 0)
                return candidate;
        }
        return null;
    }

    public void WriteBytes(string relativePath, byte[] content, CancellationToken cancellationToken = default)
    {
        var key = ToKey(relativePath);
        var body = content ?? Array.Empty<byte>();
        using var stream = new MemoryStream(body, writable: false);
        Put(BuildUri(key), "PUT " + relativePath, AwsSignatureV4.HashPayload(body), stream, body.Length, null, cancellationToken);
    }

    public Stream OpenRead(string relativePath, CancellationToken cancellationToken = default)
    {
        var what = "GET " + relativePath;
        var deadline = Deadline(cancellationToken);
        HttpResponseMessage? response = null;
        try
        {
            using var request = CreateRequest(HttpMethod.Get, BuildUri(ToKey(relativePath)), AwsSignatureV4.Sha256OfEmpty);
            response = Send(request, deadline, what);
            EnsureSuccess(response, what, deadline, missingIsNotFound: true);
            return new ResponseStream(response, deadline, what);
        }
        catch
        {
            response?.Dispose();
            deadline.Dispose();
            throw;
        }
    }

    public void DeleteFile(string relativePath, CancellationToken cancellationToken = default) =>
        DeleteKey(ToKey(relativePath), cancellationToken);

    /// <summary>Removes one object; an object that is not there already is not an error, so a retried delete is safe.</summary>
    private void DeleteKey(string key, CancellationToken cancellationToken)
    {
        var what = "DELETE " + key;
        using var deadline = Deadline(cancellationToken);
        using var request = CreateRequest(HttpMethod.Delete, BuildUri(key), AwsSignatureV4.Sha256OfEmpty);
        using var response = Send(request, deadline, what);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;
        EnsureSuccess(response, what, deadline);
    }

    public void DeleteDirectory(string relativePath, bool recursive, CancellationToken cancellationToken = default)
    {
        var key = ToKey(relativePath);
        var prefix = key.Length == 0 ? _prefix : key.TrimEnd('/') + "/";
        foreach (var entry in ListObjects(prefix, recursive: true, maxKeys: 0, cancellationToken: cancellationToken, includeFolderMarkers: true))
        {
            DeleteKey(entry.IsDirectory ? FolderKey(entry.RelativePath) : ToKey(entry.RelativePath), cancellationToken);
        }
    }

    public void Move(string relativeSourcePath, string relativeTargetPath, CancellationToken cancellationToken = default) =>
        MoveTo(this, relativeSourcePath, relativeTargetPath, cancellationToken);

    /// <summary>
    /// Moves the object to <paramref name="target"/> - another store's bucket - keeping
    /// its storage class: only the part a class pushed down costs a restore.
    /// </summary>
    internal void MoveTo(S3FileStore target, string relativeSourcePath, string relativeTargetPath, CancellationToken cancellationToken = default)
    {
        var source = GetEntry(relativeSourcePath, cancellationToken);
        CopyObjectTo(target, ToKey(relativeSourcePath), target.ToKey(relativeTargetPath), source?.StorageClass,
            source?.Length ?? 0, cancellationToken);
        DeleteFile(relativeSourcePath, cancellationToken);
    }

    /// <summary>
    /// Copies an object from this store's bucket to <paramref name="target"/> - as one
    /// request up to <see cref="MaxSingleCopySize"/>, and as parts copied bucket side
    /// beyond that, with the length and metadata read from the source.
    /// </summary>
    private void CopyObjectTo(S3FileStore target, string sourceKey, string targetKey, string? storageClass, long length, CancellationToken cancellationToken)
    {
        if (length > MaxSingleCopySize)
        {
            var (actualLength, metadata) = ReadForCopy(sourceKey, cancellationToken);
            if (actualLength > MaxSingleCopySize)
            {
                target.CopyKeyInParts(BucketName, sourceKey, targetKey, storageClass, actualLength, metadata, cancellationToken);
                return;
            }
        }
        target.CopyKey(BucketName, sourceKey, targetKey, storageClass, cancellationToken);
    }

    /// <summary>The length and the user metadata of an object that is about to be copied in parts.</summary>
    private (long Length, (string Name, string Value)[] Metadata) ReadForCopy(string key, CancellationToken cancellationToken)
    {
        var what = "HEAD " + key;
        using var deadline = Deadline(cancellationToken);
        using var request = CreateRequest(HttpMethod.Head, BuildUri(key), AwsSignatureV4.Sha256OfEmpty);
        using var response = Send(request, deadline, what);
        EnsureSuccess(response, what, deadline);
        var metadata = new List<(string Name, string Value)>();
        foreach (var header in response.Headers)
            if (header.Key.StartsWith("x-amz-meta-", StringComparison.OrdinalIgnoreCase))
                metadata.Add((header.Key.ToLowerInvariant(), header.Value.FirstOrDefault() ?? string.Empty));
        return (response.Content.Headers.ContentLength ?? 0, metadata.ToArray());
    }

    /// <summary>The copy-source header for <paramref name="sourceKey"/>: the bucket it names plus the key brought into the path form a copy source must use.</summary>
    private static (string Name, string Value) CopySourceHeader(string sourceBucket, string sourceKey) =>
        ("x-amz-copy-source", "/" + sourceBucket + "/" + AwsSignatureV4.UriEncode(sourceKey, encodeSlash: true));

    private void CopyKey(string sourceBucket, string sourceKey, string targetKey, string? storageClass, CancellationToken cancellationToken)
    {
        var what = "COPY " + sourceKey;
        using var deadline = Deadline(cancellationToken);
        using var request = CreateRequest(HttpMethod.Put, BuildUri(targetKey), AwsSignatureV4.Sha256OfEmpty,
            // The copy keeps the storage class the object was in.
            CopySourceHeader(sourceBucket, sourceKey), StorageClassHeader(storageClass));
        using var response = Send(request, deadline, what);
        EnsureSuccess(response, what, deadline);
        // A copy is the one request that can fail after its headers arrived:
        // the service is documented to answer it with an error document.
        ThrowIfErrorBody(ReadBody(response, deadline, what), what);
    }

    /// <summary>A multipart copy, part by part bucket side, carrying the object's own metadata and its storage class to the new object.</summary>
    private void CopyKeyInParts(string sourceBucket, string sourceKey, string targetKey, string? storageClass, long length, (string Name, string Value)[] metadata, CancellationToken cancellationToken)
    {
        var partSize = CopyPartSizeFor(length);
        var partCount = (int)((length + partSize - 1) / partSize);
        // The new upload carries the source's metadata and the storage class, so the
        // stamps of the source object are kept.
        var headers = metadata.Append(StorageClassHeader(storageClass)).ToArray();
        var uploadId = TransientRetry.Run(_endpoint, cancellationToken, () => InitiateMultipart(targetKey, cancellationToken, headers));
        try
        {
            var etags = new List<string>(partCount);
            for (var index = 0; index < partCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var partNumber = index + 1;
                var first = (long)index * partSize;
                var last = Math.Min(first + partSize, length) - 1;
                etags.Add(TransientRetry.Run(_endpoint, cancellationToken, () =>
                    CopyPart(sourceBucket, sourceKey, targetKey, uploadId, partNumber, first, last, cancellationToken)));
            }
            CompleteMultipart(targetKey, ToRelativePath(targetKey), uploadId, etags, length, cancellationToken);
        }
        catch
        {
            TryAbortMultipart(targetKey, uploadId);
            throw;
        }
    }

    private string CopyPart(string sourceBucket, string sourceKey, string targetKey, string uploadId, int partNumber, long first, long last, CancellationToken cancellationToken)
    {
        var query = string.Format(CultureInfo.InvariantCulture, "partNumber={0}&uploadId={1}", partNumber, AwsSignatureV4.UriEncode(uploadId, encodeSlash: false));
        var what = string.Format(CultureInfo.InvariantCulture, "COPY {0} (part {1})", sourceKey, partNumber);
        var range = string.Format(CultureInfo.InvariantCulture, "bytes={0}-{1}", first, last);
        using var deadline = Deadline(cancellationToken);
        using var request = CreateRequest(HttpMethod.Put, BuildUri(targetKey, query), AwsSignatureV4.Sha256OfEmpty,
            CopySourceHeader(sourceBucket, sourceKey), ("x-amz-copy-source-range", range));
        using var response = Send(request, deadline, what);
        EnsureSuccess(response, what, deadline);
        var body = ReadBody(response, deadline, what);
        ThrowIfErrorBody(body, what);
        // A copy part's ETag comes back in the body, not in the header.
        var etag = ParseElement(body, "ETag");
        if (string.IsNullOrEmpty(etag))
            throw new FileStoreException($"{what}: the service's answer names no ETag for the part.", response.StatusCode);
        return etag;
    }

    /// <summary>Folder markers are objects whose name ends with a slash; this lines one up for the key a relative path names.</summary>
    private string FolderKey(string relativePath) =>
        ToKey(relativePath).TrimEnd('/') + "/";

    /// <summary>Puts an empty marker object; a marker that is already there is left untouched.</summary>
    private void PutMarker(string key, CancellationToken cancellationToken)
    {
        using var stream = new MemoryStream(Array.Empty<byte>(), writable: false);
        Put(BuildUri(key), "PUT " + key, AwsSignatureV4.Sha256OfEmpty, stream, 0, null, cancellationToken);
    }

    public void CreateFolder(string relativePath, CancellationToken cancellationToken = default) =>
        PutMarker(FolderKey(relativePath), cancellationToken);

    public void MoveFolder(string relativeSourcePath, string relativeTargetPath, FileStoreProgress? progress = null, CancellationToken cancellationToken = default) =>
        MoveFolderTo(this, relativeSourcePath, relativeTargetPath, progress, cancellationToken);

    /// <summary>
    /// Moves the folder and everything in it to <paramref name="targetStore"/> - another
    /// folder store, which may be a bucket of its own or this one.
    /// </summary>
    internal void MoveFolderTo(S3FileStore targetStore, string relativeSourcePath, string relativeTargetPath, FileStoreProgress? progress = null, CancellationToken cancellationToken = default)
    {
        var sourcePrefix = FolderKey(relativeSourcePath);
        var targetPrefix = targetStore.FolderKey(relativeTargetPath);
        if (targetStore.BucketName == BucketName && targetPrefix.StartsWith(sourcePrefix, StringComparison.Ordinal))
            throw new IOException($"'{relativeTargetPath}' lies inside '{relativeSourcePath}'.");
        if (targetStore.DirectoryExists(relativeTargetPath, cancellationToken) || targetStore.FileExists(relativeTargetPath, cancellationToken))
            throw new IOException($"'{relativeTargetPath}' already exists.");

        var objects = ListObjects(sourcePrefix, recursive: true, maxKeys: 0, cancellationToken: cancellationToken, includeFolderMarkers: true).ToList();
        var total = objects.Count + 1;
        long moved = 0;

        // The target marker goes first: a move that lists half way through a folder
        // must still see that the folder exists in its new place.
        targetStore.PutMarker(targetPrefix, cancellationToken);

        foreach (var entry in objects)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = entry.IsDirectory ? FolderKey(entry.RelativePath) : ToKey(entry.RelativePath);
            if (key != sourcePrefix)
            {
                var newKey = targetPrefix + key[sourcePrefix.Length..];
                if (entry.IsDirectory)
                    targetStore.PutMarker(newKey, cancellationToken);
                else
                    CopyObjectTo(targetStore, key, newKey, entry.StorageClass, entry.Length, cancellationToken);
                DeleteKey(key, cancellationToken);
            }
            if (progress is not null && !progress(++moved, total))
                throw new OperationCanceledException(cancellationToken);
        }
        DeleteKey(sourcePrefix, cancellationToken);
        progress?.Invoke(total, total);
    }

    public void DeleteFolder(string relativePath, FileStoreProgress? progress = null, CancellationToken cancellationToken = default)
    {
        var key = FolderKey(relativePath);
        if (key == FolderKey(string.Empty))
            throw new IOException("The root of the store cannot be deleted.");
        var objects = ListObjects(key, recursive: true, maxKeys: 0, cancellationToken: cancellationToken, includeFolderMarkers: true).ToList();
        var total = objects.Count + 1;
        long deleted = 0;
        foreach (var entry in objects)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var objectKey = entry.IsDirectory ? FolderKey(entry.RelativePath) : ToKey(entry.RelativePath);
            if (objectKey != key)
                DeleteKey(objectKey, cancellationToken);
            if (progress is not null && !progress(++deleted, total))
                throw new OperationCanceledException(cancellationToken);
        }
        DeleteKey(key, cancellationToken);
        progress?.Invoke(total, total);
    }

    public void SetLastWriteTimeUtc(string relativePath, DateTime lastWriteTimeUtc, CancellationToken cancellationToken = default)
    {
        // An object store keeps the recorded last-write time only inside the metadata
        // written with an upload, so there is nothing to correct here.
    }

    public (long TotalBytes, long FreeBytes)? GetCapacity(CancellationToken cancellationToken = default) => null;

    public void Dispose() => _client.Dispose();

    private string UploadSingle(FileInfo file, string relativeTargetPath, FileStoreProgress? progress, CancellationToken cancellationToken, string? storageClass = null)
    {
        var key = ToKey(relativeTargetPath);
        string sha256;
        using (var stream = File.OpenRead(file.FullName))
        {
            // Hashing first needs a second pass over the file, which is still far
            // quicker than risking a bad copy that has to be noticed later. The
            // progress below counts only the bytes that travel.
            sha256 = AwsSignatureV4.HashPayload(stream);
            TransientRetry.Run(_endpoint, cancellationToken, () => Put(
                BuildUri(key),
                "PUT " + relativeTargetPath,
                sha256,
                stream,
                file.Length,
                progress,
                cancellationToken,
                (LastWriteMetadataHeader, ToMetadataStamp(file.LastWriteTimeUtc)),
                (Sha256MetadataHeader, sha256),
                UploadClassHeader(storageClass)));
        }
        progress?.Invoke(file.Length, file.Length);
        return sha256;
    }

    private string UploadMultipart(FileInfo file, string relativeTargetPath, FileStoreProgress? progress, CancellationToken cancellationToken, UploadResume? resume = null, string? storageClass = null)
    {
        var key = ToKey(relativeTargetPath);
        var partSize = PartSizeFor(file.Length, PartLimit);
        var lastWriteUtc = file.LastWriteTimeUtc;
        using var source = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        var (sha256, partHashes) = HashParts(source, partSize, cancellationToken);

        // A shipment that was interrupted picks up where it broke off - but only when
        // the source file is byte-identical to the one that was shipped. A part of a
        // file that has changed since cannot be appended to a new object, so then the
        // shipment restarts and the parts already on the service are thrown away.
        var uploadId = (string?)null;
        var resumedParts = new Dictionary<int, string>();
        var previous = resume?.Previous;
        if (previous is not null && previous.Key == key)
        {
            var parts = previous.UploadId.Length > 0
                && previous.PartSize == partSize
                && previous.SourceLength == file.Length
                && previous.SourceLastWriteUtc.Ticks == lastWriteUtc.Ticks
                && string.Equals(previous.Sha256, sha256, StringComparison.OrdinalIgnoreCase)
                    ? TransientRetry.Run(_endpoint, cancellationToken, () => ListParts(key, previous.UploadId, cancellationToken))
                    : null;
            if (parts is not null)
            {
                uploadId = previous.UploadId;
                foreach (var part in parts)
                {
                    // A part is only used where source and service agree on its size;
                    // a part that does not match is simply sent again.
                    var offset = (long)(part.PartNumber - 1) * partSize;
                    var expected = Math.Min(partSize, file.Length - offset);
                    if (part.PartNumber >= 1 && part.PartNumber <= partHashes.Count && part.Size == expected && part.ETag.Length > 0)
                        resumedParts[part.PartNumber] = part.ETag;
                }
            }
            else
            {
                // Parts of an upload that cannot be continued sit on the service and are
                // billed until they are removed, so they are given back here.
                TryAbortMultipart(previous.Key, previous.UploadId);
                resume?.Save(null);
            }
        }

        if (uploadId is null)
        {
            uploadId = TransientRetry.Run(_endpoint, cancellationToken, () => InitiateMultipart(key, lastWriteUtc, sha256, cancellationToken, storageClass));
            resume?.Save(new ResumableUploadState
            {
                Key = key,
                UploadId = uploadId,
                PartSize = partSize,
                SourceLength = file.Length,
                SourceLastWriteUtc = lastWriteUtc,
                Sha256 = sha256,
                StartedUtc = DateTime.UtcNow
            });
        }
        long SegmentLength(int partNumber) => Math.Min(partSize, file.Length - (partNumber - 1L) * partSize);

        // The bytes already on the service are progress a failed shipment already made.
        long initiallyDone = 0;
        foreach (var partNumber in resumedParts.Keys)
            initiallyDone += SegmentLength(partNumber);
        if (resume is not null)
            resume.ResumedBytes = initiallyDone;
        if (initiallyDone > 0)
            progress?.Invoke(initiallyDone, file.Length);

        try
        {
            var etags = new List<string>(partHashes.Count);
            long bytesDoneBeforePart = initiallyDone;
            for (var index = 0; index < partHashes.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var partNumber = index + 1;
                if (resumedParts.TryGetValue(partNumber, out var resumedTag))
                {
                    etags.Add(resumedTag);
                    continue;
                }
                var offset = (long)index * partSize;
                var partLength = SegmentLength(partNumber);
                var partHash = partHashes[index];
                // The part's progress is reported on top of what was finished before it
                // started, so a retried part cannot count its own bytes twice.
                var beforeBytes = bytesDoneBeforePart;
                var partProgress = progress is null ? null : new FileStoreProgress((sent, _) =>
                    progress(beforeBytes + sent, file.Length));
                // Each part is retried on its own, with a fresh segment stream for every
                // attempt.
                etags.Add(TransientRetry.Run(_endpoint, cancellationToken, () =>
                {
                    using var part = new FileSegmentStream(source, offset, partLength);
                    return UploadPart(key, relativeTargetPath, uploadId, partNumber, part, partHash, partProgress, cancellationToken);
                }));
                bytesDoneBeforePart += partLength;
            }
            CompleteMultipart(key, relativeTargetPath, uploadId, etags, file.Length, cancellationToken);
        }
        catch (Exception error) when (resume is null || !TransientRetry.IsWorthResuming(error, cancellationToken))
        {
            // An upload that will not be resumed gives its parts back.
            TryAbortMultipart(key, uploadId);
            resume?.Save(null);
            throw;
        }
        resume?.Save(null);
        progress?.Invoke(file.Length, file.Length);
        return sha256;
    }

    /// <summary>The parts an unfinished upload already holds; <c>null</c> when the service no longer knows the upload.</summary>
    private List<(int PartNumber, string ETag, long Size)>? ListParts(string key, string uploadId, CancellationToken cancellationToken)
    {
        var parts = new List<(int PartNumber, string ETag, long Size)>();
        string? partNumberMarker = null;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var query = "uploadId=" + AwsSignatureV4.UriEncode(uploadId, encodeSlash: false)
                + (partNumberMarker is null ? string.Empty : "&part-number-marker=" + AwsSignatureV4.UriEncode(partNumberMarker, encodeSlash: false));
            var what = "GET parts " + key;
            string body;
            using (var deadline = Deadline(cancellationToken))
            using (var request = CreateRequest(HttpMethod.Get, BuildUri(key, query), AwsSignatureV4.Sha256OfEmpty))
            using (var response = Send(request, deadline, what))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                EnsureSuccess(response, what, deadline);
                body = ReadBody(response, deadline, what);
            }
            var document = ParseDocument(body, what, "ListPartsResult");
            foreach (var part in document.Descendants())
            {
                if (!string.Equals(part.Name.LocalName, "Part", StringComparison.Ordinal)
                    || !int.TryParse(ChildValue(part, "PartNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var partNumber))
                    continue;
                long.TryParse(ChildValue(part, "Size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var size);
                parts.Add((partNumber, ChildValue(part, "ETag") ?? string.Empty, size));
            }
            partNumberMarker = null;
            if (string.Equals(FindValue(document, "IsTruncated"), "true", StringComparison.OrdinalIgnoreCase))
            {
                partNumberMarker = FindValue(document, "NextPartNumberMarker");
                if (string.IsNullOrEmpty(partNumberMarker))
                    throw new FileStoreException(what + ": the list of parts is incomplete and the service gave no marker to continue.");
            }
        } while (partNumberMarker is not null);
        return parts;
    }

    /// <summary>
    /// Hashes the source in one pass: the whole file, and every part of
    /// <paramref name="partSize"/> on its own, in part-number order.
    /// </summary>
    private static (string WholeFile, List<string> Parts) HashParts(FileStream source, long partSize, CancellationToken cancellationToken)
    {
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var part = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var partHashes = new List<string>();
        var buffer = new byte[1024 * 1024];
        long inPart = 0;
        source.Position = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int offset = 0;
            while (offset < read)
            {
                var take = (int)Math.Min(read - offset, partSize - inPart);
                whole.AppendData(buffer, offset, take);
                part.AppendData(buffer, offset, take);
                offset += take;
                inPart += take;
                if (inPart == partSize)
                {
                    partHashes.Add(ToHex(part.GetHashAndReset()));
                    inPart = 0;
                }
            }
        }
        if (inPart > 0)
            partHashes.Add(ToHex(part.GetHashAndReset()));
        return (ToHex(whole.GetHashAndReset()), partHashes);
    }

    private static string ToHex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

    /// <summary>Starts a multipart upload and returns its id.</summary>
    private string InitiateMultipart(string key, DateTime lastWriteUtc, string sha256, CancellationToken cancellationToken, string? storageClass = null) =>
        InitiateMultipart(key, cancellationToken,
            (LastWriteMetadataHeader, ToMetadataStamp(lastWriteUtc)),
            (Sha256MetadataHeader, sha256),
            UploadClassHeader(storageClass));

    /// <summary>Starts a multipart upload from headers alone - the one used when a copy finishes as several parts bucket side.</summary>
    private string InitiateMultipart(string key, CancellationToken cancellationToken, params (string Name, string Value)[]? headers)
    {
        var what = "POST uploads " + key;
        using var deadline = Deadline(cancellationToken);
        using var request = CreateRequest(HttpMethod.Post, BuildUri(key, "uploads="), AwsSignatureV4.Sha256OfEmpty, headers!);
        request.Content = new ByteArrayContent(Array.Empty<byte>());
        using var response = Send(request, deadline, what);
        EnsureSuccess(response, what, deadline);
        var uploadId = ParseElement(ReadBody(response, deadline, what), "UploadId");
        if (string.IsNullOrEmpty(uploadId))
            throw new FileStoreException("The S3 destination did not return an upload id for the multipart upload.", response.StatusCode);
        return uploadId;
    }

    private string UploadPart(string key, string relativeTargetPath, string uploadId, int partNumber, Stream part, string partHash, FileStoreProgress? progress, CancellationToken cancellationToken)
    {
        var query = string.Format(CultureInfo.InvariantCulture, "partNumber={0}&uploadId={1}",
            partNumber, AwsSignatureV4.UriEncode(uploadId, encodeSlash: false));
        var what = string.Format(CultureInfo.InvariantCulture, "PUT {0} (part {1})", relativeTargetPath, partNumber);
        return Put(BuildUri(key, query), what, partHash, part, part.Length, progress, cancellationToken);
    }

    private void CompleteMultipart(string key, string relativeTargetPath, string uploadId, List<string> etags, long expectedLength, CancellationToken cancellationToken)
    {
        // The finishing request either lands or it does not, and "did not" arrives the
        // same way as any other network failure - so retrying it is the whole point of
        // keeping the parts (and the resume state that names them) on the service.
        // Any of its attempts may have landed without its answer arriving: the retry
        // then asks for the very same finish and is refused because the upload it
        // names is already gone - and comparing the file on the service with the one
        // that was shipped is the one way to learn that the question already
        // answered itself.
        var sentBefore = false;
        TransientRetry.Run(_endpoint, cancellationToken, () =>
        {
            try
            {
                CompleteMultipartOnce(key, uploadId, etags, cancellationToken);
            }
            catch (FileStoreArchivedException)
            {
                throw; // the shipment landed; the destination is a class that needs opening first
            }
            catch (FileStoreException) when (sentBefore)
            {
                try
                {
                    if (GetEntry(relativeTargetPath, cancellationToken)?.Length == expectedLength)
                        return;
                }
                catch
                {
                    // the check failed as well; the original failure is the one to report
                }
                throw;
            }
            finally
            {
                sentBefore = true;
            }
        });
    }

    private void CompleteMultipartOnce(string key, string uploadId, List<string> etags, CancellationToken cancellationToken)
    {
        var xml = new StringBuilder("<CompleteMultipartUpload>");
        for (var index = 0; index < etags.Count; index++)
        {
            xml.Append("<Part><PartNumber>").Append((index + 1).ToString(CultureInfo.InvariantCulture)).Append("</PartNumber>")
               .Append("<ETag>").Append(etags[index]).Append("</ETag></Part>");
        }
        xml.Append("</CompleteMultipartUpload>");
        var body = Encoding.UTF8.GetBytes(xml.ToString());
        var query = "uploadId=" + AwsSignatureV4.UriEncode(uploadId, encodeSlash: false);
        var what = "POST complete " + key;
        using var deadline = Deadline(cancellationToken);
        using var request = CreateRequest(HttpMethod.Post, BuildUri(key, query), AwsSignatureV4.HashPayload(body));
        request.Content = new ByteArrayContent(body);
        using var response = Send(request, deadline, what);
        EnsureSuccess(response, what, deadline);
        // The finishing request reports its outcome in the answer body - a failing
        // one still comes back with a success code, so the body is what counts.
        ThrowIfErrorBody(ReadBody(response, deadline, what), what);
    }

    /// <summary>
    /// Cancels an upload that has been abandoned, so that its parts do not quietly occupy
    /// the bucket (and keep billing) for ever. An upload id the service no longer knows
    /// counts as removed, so a repeated abort is harmless.
    /// </summary>
    private void TryAbortMultipart(string key, string uploadId)
    {
        try
        {
            AbortMultipart(key, uploadId, CancellationToken.None);
        }
        catch
        {
            // A failing cleanup must not replace the error that led here.
            // What stays behind is found later by AbortIncompleteUploads.
        }
    }

    private void AbortMultipart(string key, string uploadId, CancellationToken cancellationToken)
    {
        var what = "DELETE uploads " + key;
        var query = "uploadId=" + AwsSignatureV4.UriEncode(uploadId, encodeSlash: false);
        using var deadline = Deadline(cancellationToken);
        using var request = CreateRequest(HttpMethod.Delete, BuildUri(key, query), AwsSignatureV4.Sha256OfEmpty);
        using var response = Send(request, deadline, what);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return; // the service may already have finished with the upload id
        EnsureSuccess(response, what, deadline);
    }

    /// <summary>
    /// Removes every upload that has been unfinished for longer than <paramref name="olderThan"/>,
    /// together with the parts it left behind. Returns how many uploads were abandoned.
    /// Lifecycle rules to clean these up are the operator's account; this method is the fallback.
    /// </summary>
    public int AbortIncompleteUploads(TimeSpan olderThan, CancellationToken cancellationToken = default)
    {
        var olderThanUtc = DateTime.UtcNow - olderThan;
        var stale = new List<(string Key, string UploadId)>();
        string? keyMarker = null;
        string? uploadIdMarker = null;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var query = new StringBuilder("uploads=");
            if (_prefix.Length > 0)
                query.Append("&prefix=").Append(AwsSignatureV4.UriEncode(_prefix, encodeSlash: false));
            if (keyMarker is not null)
                query.Append("&key-marker=").Append(AwsSignatureV4.UriEncode(keyMarker, encodeSlash: false));
            if (uploadIdMarker is not null)
                query.Append("&upload-id-marker=").Append(AwsSignatureV4.UriEncode(uploadIdMarker, encodeSlash: false));
            var what = "GET uploads " + _prefix;
            string body;
            using (var deadline = Deadline(cancellationToken))
            using (var request = CreateRequest(HttpMethod.Get, BuildUri(string.Empty, query.ToString()), AwsSignatureV4.Sha256OfEmpty))
            using (var response = Send(request, deadline, what))
            {
                EnsureSuccess(response, what, deadline);
                body = ReadBody(response, deadline, what);
            }
            var document = ParseDocument(body, what, "ListMultipartUploadsResult");
            foreach (var upload in document.Descendants())
            {
                if (!string.Equals(upload.Name.LocalName, "Upload", StringComparison.Ordinal))
                    continue;
                var key = ChildValue(upload, "Key");
                var uploadId = ChildValue(upload, "UploadId");
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(uploadId))
                    continue;
                if (DateTime.TryParse(ChildValue(upload, "Initiated"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var initiated)
                    && initiated < olderThanUtc)
                    stale.Add((key, uploadId));
            }
            uploadIdMarker = null;
            keyMarker = null;
            if (string.Equals(FindValue(document, "IsTruncated"), "true", StringComparison.OrdinalIgnoreCase))
            {
                keyMarker = FindValue(document, "NextKeyMarker");
                uploadIdMarker = FindValue(document, "NextUploadIdMarker");
                if (string.IsNullOrEmpty(keyMarker))
                    throw new FileStoreException(what + ": the listing is incomplete and the service gave no marker to continue.");
            }
        } while (keyMarker is not null);

        var removed = 0;
        foreach (var (key, uploadId) in stale)
        {
            AbortMultipart(key, uploadId, cancellationToken);
            removed++;
        }
        return removed;
    }

    private string Put(Uri uri, string what, string payloadHash, Stream content, long length, FileStoreProgress? progress, CancellationToken cancellationToken, params (string Name, string Value)[] extraHeaders)
    {
        using var deadline = Deadline(cancellationToken);
        // Sending a huge file can legitimately run far longer than the timeout of an
        // ordinary request, so the watchdog is pushed on by every chunk that is
        // handed over - it only fires once a chunk has really stopped moving.
        var progressWithWatch = new FileStoreProgress((sent, total) =>
        {
            deadline.Extend();
            return progress is null || progress(sent, total);
        });
        using var request = CreateRequest(HttpMethod.Put, uri, payloadHash, extraHeaders);
        request.Content = new ProgressStreamContent(content, length, progressWithWatch, deadline.Token);
        using var response = Send(request, deadline, what);
        EnsureSuccess(response, what, deadline);
        return ReadETag(response) ?? string.Empty;
    }

    /// <summary>The entity tag the service answered with; <c>null</c> when it named none.</summary>
    private static string? ReadETag(HttpResponseMessage response)
    {
        var eTag = response.Headers.ETag?.Tag;
        if (string.IsNullOrEmpty(eTag))
            if (response.Headers.TryGetValues("ETag", out var values))
                foreach (var value in values)
                {
                    eTag = value;
                    break;
                }
        return string.IsNullOrEmpty(eTag) ? null : eTag;
    }

    // --- restore of an archived object -----------------------------------

    public RestoreRequestResult RequestRestore(string relativePath, RestoreTier tier, int? days, CancellationToken cancellationToken = default)
    {
        var key = ToKey(relativePath);
        var what = "POST restore " + key;
        var xml = new StringBuilder("<RestoreRequest xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\">");
        if (days is { } d) xml.Append("<Days>").Append(d.ToString(CultureInfo.InvariantCulture)).Append("</Days>");
        xml.Append("<GlacierJobParameters><Tier>").Append(tier.ToString()).Append("</Tier></GlacierJobParameters></RestoreRequest>");
        var body = Encoding.UTF8.GetBytes(xml.ToString());
        using var deadline = Deadline(cancellationToken);
        using var request = CreateRequest(HttpMethod.Post, BuildUri(key, "restore="), AwsSignatureV4.HashPayload(body));
        request.Content = new ByteArrayContent(body);
        using var response = Send(request, deadline, what);
        // 202 starts a restore, 200 says the object is already brought back, 409 means
        // one is under way already - all three are answers this method gives, not faults.
        if (response.StatusCode == HttpStatusCode.Accepted) return RestoreRequestResult.Started;
        if (response.StatusCode == HttpStatusCode.OK) return RestoreRequestResult.AlreadyRestored;
        if (response.StatusCode == HttpStatusCode.Conflict) return RestoreRequestResult.AlreadyInProgress;
        EnsureSuccess(response, what, deadline, missingIsNotFound: true);
        return RestoreRequestResult.Started;
    }

    /// <summary>The header a request asks the object to be placed in, or an empty pair when the write rides the bucket default.</summary>
    private (string Name, string Value) UploadClassHeader(string? storageClass)
    {
        var chosen = string.IsNullOrWhiteSpace(storageClass) ? _endpoint.S3StorageClass : storageClass;
        return string.IsNullOrWhiteSpace(chosen) ? ("", "") : ("x-amz-storage-class", chosen.Trim());
    }

    /// <summary>The header a copy asks the target object to be placed in - only a class other than the standard one, and only where one was named.</summary>
    private static (string Name, string Value) StorageClassHeader(string? storageClass) =>
        StorageClasses.IsNonStandard(storageClass) ? ("x-amz-storage-class", storageClass!) : ("", "");

    // --- reading response metadata ---------------------------------------

    /// <summary>A response header's value, or <c>null</c> when it was not sent.</summary>
    private static string? HeaderValue(HttpResponseMessage response, string name)
    {
        if (!response.Headers.TryGetValues(name, out var values))
            return null;
        foreach (var value in values)
            return value; // a header is single-valued here - there is nothing to merge
        return null;
    }

    /// <summary>The restore account a contents element carries when the listing asked for it.</summary>
    private static (bool? Progress, DateTime? Until) ReadRestoreStatus(XElement contents)
    {
        var status = contents.Elements().FirstOrDefault(e => e.Name.LocalName == "RestoreStatus");
        if (status is null)
            return (null, null);
        var progress = ChildValue(status, "IsRestoreInProgress");
        var until = ChildValue(status, "RestoreExpiryDate");
        DateTime? untilUtc = null;
        // The expiry is parsed with the invariant culture, whatever culture the
        // process runs in.
        if (!string.IsNullOrEmpty(until) && DateTime.TryParse(until, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            untilUtc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        return (progress is null ? null : string.Equals(progress, "true", StringComparison.OrdinalIgnoreCase), untilUtc);
    }

    // --- listing ----------------------------------------------------------

    /// <summary>
    /// Lists S3 objects one page at a time, following continuation tokens.
    /// </summary>
    /// <param name="prefix">The key prefix to restrict the listing to; an empty string lists everything.</param>
    /// <param name="recursive">When <c>false</c>, keys below the first delimiter are reported as folders.</param>
    /// <param name="maxKeys">Stop early once this many objects have been produced; zero or less produces all of them.</param>
    private IEnumerable<FileStoreEntry> ListObjects(string prefix, bool recursive, int maxKeys, CancellationToken cancellationToken, bool includeFolderMarkers = false)
    {
        string? continuationToken = null;
        int returned = 0;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var query = new StringBuilder("list-type=2");
            if (prefix.Length > 0)
                query.Append("&prefix=").Append(AwsSignatureV4.UriEncode(prefix, encodeSlash: false));
            if (!recursive)
                query.Append("&delimiter=").Append(AwsSignatureV4.UriEncode("/", encodeSlash: false));
            if (maxKeys > 0)
                query.Append("&max-keys=").Append(maxKeys.ToString(CultureInfo.InvariantCulture));
            if (continuationToken is not null)
                query.Append("&continuation-token=").Append(AwsSignatureV4.UriEncode(continuationToken, encodeSlash: false));

            // Only AWS is asked for the restore status - a compatible server may not
            // know the header.
            var restoreAccount = IsAws
                ? ("x-amz-optional-object-attributes", "RestoreStatus")
                : ("", "");
            var what = "GET list " + prefix;
            string body;
            using (var deadline = Deadline(cancellationToken))
            using (var request = CreateRequest(HttpMethod.Get, BuildUri(string.Empty, query.ToString()), AwsSignatureV4.Sha256OfEmpty, restoreAccount))
            using (var response = Send(request, deadline, what))
            {
                EnsureSuccess(response, what, deadline);
                body = ReadBody(response, deadline, what);
            }
            var document = ParseListing(body, what);

            foreach (var contents in document.Descendants())
            {
                if (!string.Equals(contents.Name.LocalName, "Contents", StringComparison.Ordinal))
                    continue;
                var key = ChildValue(contents, "Key");
                if (string.IsNullOrEmpty(key))
                    continue;
                if (key.EndsWith("/", StringComparison.Ordinal))
                {
                    // A zero byte object whose name ends in a slash is how the service - and
                    // every S3 tool - stores an empty folder between real ones.
                    if (includeFolderMarkers)
                    {
                        yield return new FileStoreEntry(ToRelativePath(key.TrimEnd('/')), true, 0L, DateTime.MinValue);
                        if (maxKeys > 0 && ++returned >= maxKeys)
                            yield break;
                    }
                    continue;
                }

                long.TryParse(ChildValue(contents, "Size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var length);
                DateTime.TryParse(ChildValue(contents, "LastModified"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lastWriteUtc);

                var eTag = ChildValue(contents, "ETag");
                var storageClass = ChildValue(contents, "StorageClass");
                var (restoreProgress, restoredUntil) = ReadRestoreStatus(contents);
                yield return new FileStoreEntry(ToRelativePath(key), false, length, lastWriteUtc)
                {
                    ETag = string.IsNullOrEmpty(eTag) ? null : eTag,
                    StorageClass = string.IsNullOrEmpty(storageClass) ? StandardStorageClass : storageClass,
                    RestoreInProgress = restoreProgress,
                    RestoredUntilUtc = restoredUntil
                };
                if (maxKeys > 0 && ++returned >= maxKeys)
                    yield break;
            }

            if (!recursive)
            {
                foreach (var prefixElement in document.Descendants())
                {
                    if (!string.Equals(prefixElement.Name.LocalName, "CommonPrefixes", StringComparison.Ordinal))
                        continue;
                    var folderPrefix = ChildValue(prefixElement, "Prefix");
                    if (!string.IsNullOrEmpty(folderPrefix))
                        yield return new FileStoreEntry(ToRelativePath(folderPrefix.TrimEnd('/')), true, 0L, DateTime.MinValue);
                }
            }

            continuationToken = null;
            if (string.Equals(FindValue(document, "IsTruncated"), "true", StringComparison.OrdinalIgnoreCase))
            {
                continuationToken = FindValue(document, "NextContinuationToken");
                if (string.IsNullOrEmpty(continuationToken))
                    throw new FileStoreException(what + ": the listing is incomplete and the service gave no continuation token.");
            }
        } while (continuationToken is not null);
    }

    // --- the service's own vocabulary --------------------------------------

    /// <summary>Lists the service's buckets - the one operation the endpoint is asked about, so it is sent to the service itself and carries no bucket in the path.</summary>
    internal List<S3Bucket> ListBuckets(CancellationToken cancellationToken = default)
    {
        var result = new List<S3Bucket>();
        string? continuationToken = null;
        var scopedToService = false; // only the first request may name the service's own region
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var query = continuationToken is null
                ? string.Empty
                : "continuation-token=" + AwsSignatureV4.UriEncode(continuationToken, encodeSlash: false);
            var what = "GET buckets";
            string body;
            using (var deadline = Deadline(cancellationToken))
            using (var request = CreateRequest(HttpMethod.Get, BuildUri(string.Empty, query), AwsSignatureV4.Sha256OfEmpty))
            using (var response = Send(request, deadline, what))
            {
                if (!response.IsSuccessStatusCode)
                {
                    if (!scopedToService && TryAdoptReportedRegion(response, deadline, what))
                    {
                        scopedToService = true; // the service is asked in its own region from here on
                        continue;              //   and in no other
                    }
                    Exception error = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                        ? new UnauthorizedAccessException($"Listing the buckets at {_baseUri.Host} was refused - check the access key and secret, or name the bucket.")
                        : new FileStoreException($"{what} failed: {(int)response.StatusCode} {response.ReasonPhrase}", response.StatusCode);
                    throw error;
                }
                body = ReadBody(response, deadline, what);
            }
            var document = ParseDocument(body, what, "ListAllMyBucketsResult");
            foreach (var entry in document.Descendants())
            {
                if (!string.Equals(entry.Name.LocalName, "Bucket", StringComparison.Ordinal))
                    continue;
                var name = ChildValue(entry, "Name");
                if (string.IsNullOrEmpty(name))
                    continue;
                DateTime.TryParse(ChildValue(entry, "CreationDate"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var created);
                var region = ChildValue(entry, "BucketRegion");
                result.Add(new S3Bucket(name, created, string.IsNullOrWhiteSpace(region) ? null : region.Trim()));
            }
            continuationToken = FindValue(document, "ContinuationToken");
            if (string.IsNullOrEmpty(continuationToken))
                break;
        } while (true);
        return result;
    }

    internal sealed record S3Bucket(string Name, DateTime CreatedUtc, string? Region);

    private static XDocument ParseListing(string body, string what) => ParseDocument(body, what, "ListBucketResult");

    private static XDocument ParseDocument(string body, string what, string rootName)
    {
        var unreadable = what + ": the service's answer is not an S3 listing.";
        XDocument document;
        try { document = XDocument.Parse(body); }
        catch (XmlException error) { throw new FileStoreException(unreadable, null, error); }
        if (!string.Equals(document.Root?.Name.LocalName, rootName, StringComparison.Ordinal))
            throw new FileStoreException(unreadable);
        return document;
    }

    private static string? ChildValue(XElement parent, string localName)
    {
        foreach (var child in parent.Elements())
            if (string.Equals(child.Name.LocalName, localName, StringComparison.Ordinal))
                return child.Value;
        return null;
    }

    private static string? FindValue(XDocument document, string localName)
    {
        foreach (var element in document.Descendants())
            if (string.Equals(element.Name.LocalName, localName, StringComparison.Ordinal))
                return element.Value;
        return null;
    }

    /// <summary>The value of the first element of this local name, or <c>null</c> when it is missing or the document cannot be read.</summary>
    private static string? ParseElement(string xml, string localName)
    {
        try { return FindValue(XDocument.Parse(xml), localName); }
        catch { return null; }
    }

    /// <summary>
    /// S3 reports most failures of the asynchronous parts of its multipart API - the
    /// finishing request among them - by answering 200 with an error document in the
    /// body, so the body has to be inspected, not just the status code.
    /// </summary>
    private static void ThrowIfErrorBody(string body, string what)
    {
        if (body.IndexOf("<Error", StringComparison.OrdinalIgnoreCase) < 0)
            return;
        var code = ParseElement(body, "Code");
        var message = ParseElement(body, "Message") ?? code ?? "unknown reason";
        throw IsOutOfSpace(null, code)
            ? new FileStoreFullException($"{what} failed: {message} - the destination is out of space.", null) { ErrorCode = code }
            : code == InvalidObjectStateCode
                ? new FileStoreArchivedException($"{what} failed: {message} - the object is archived and must be restored first.", null) { ErrorCode = code }
                : new FileStoreException($"{what} failed: {message}", null) { ErrorCode = code };
    }

    // --- request plumbing -------------------------------------------------

    private HttpRequestMessage CreateRequest(HttpMethod method, Uri uri, string payloadSha256, params (string Name, string Value)[] extraHeaders)
    {
        var request = new HttpRequestMessage(method, uri);
        foreach (var (name, value) in extraHeaders)
            if (!string.IsNullOrEmpty(name) && value is not null)
                request.Headers.TryAddWithoutValidation(name, value);
        AwsSignatureV4.Sign(request, _endpoint.UserName, _endpoint.Secret, _region, payloadSha256, DateTime.UtcNow);
        return request;
    }

    private RequestDeadline Deadline(CancellationToken cancellationToken) =>
        new(_endpoint.Timeout, cancellationToken);

    private HttpResponseMessage Send(HttpRequestMessage request, RequestDeadline deadline, string what)
    {
        try
        {
            // The body is read right after this call, so only the headers are awaited
            // here - the watchdog above still bounds how long that may take.
            return _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).GetAwaiter().GetResult();
        }
        catch (Exception error) when (deadline.Expired)
        {
            throw deadline.TimedOut(what, error);
        }
    }

    /// <summary>
    /// Reads the whole body with the watchdog looking on. Without this an answer that
    /// stopped after its headers would block inside a buffered read forever.
    /// </summary>
    internal static string ReadBody(HttpResponseMessage response, RequestDeadline deadline, string what)
    {
        try
        {
            using var source = response.Content.ReadAsStreamAsync(deadline.Token).GetAwaiter().GetResult();
            using var buffered = new MemoryStream();
            var chunk = new byte[64 * 1024];
            int read;
            while ((read = source.ReadAsync(chunk, 0, chunk.Length, deadline.Token).GetAwaiter().GetResult()) > 0)
            {
                buffered.Write(chunk, 0, read);
                deadline.Extend();
            }
            buffered.Position = 0;
            using var reader = new StreamReader(buffered, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        catch (Exception error) when (deadline.Expired)
        {
            throw deadline.TimedOut(what, error);
        }
    }

    private static void EnsureSuccess(HttpResponseMessage response, string what, RequestDeadline deadline, bool missingIsNotFound = false)
    {
        if (response.IsSuccessStatusCode)
            return;
        string? code = null, message = null;
        try
        {
            var body = ReadBody(response, deadline, what);
            code = ParseElement(body, "Code");
            message = ParseElement(body, "Message");
        }
        catch (IOException) { /* the status code alone has to do */ }
        catch (HttpRequestException) { /* likewise */ }

        var reason = $"{what} failed: {(int)response.StatusCode} {response.ReasonPhrase}" +
                     (string.IsNullOrEmpty(code) ? string.Empty : " (" + code + ")") +
                     (string.IsNullOrEmpty(message) ? string.Empty : " - " + message);
        Exception error = response.StatusCode switch
        {
            _ when IsOutOfSpace(response.StatusCode, code) => new FileStoreFullException(reason + " - the destination is out of space.", response.StatusCode) { ErrorCode = code },
            _ when code == InvalidObjectStateCode => new FileStoreArchivedException(reason + " - the object is archived and must be restored first.", response.StatusCode) { ErrorCode = code },
            HttpStatusCode.Unauthorized => new UnauthorizedAccessException(reason),
            HttpStatusCode.Forbidden => new UnauthorizedAccessException(reason),
            HttpStatusCode.NotFound when missingIsNotFound => new FileNotFoundException(reason),
            // A file too large for the service cannot be helped by retrying.
            HttpStatusCode.RequestEntityTooLarge => new FileStoreException(reason + " - the service does not accept a file this large.", response.StatusCode) { ErrorCode = code },
            _ when code == "EntityTooLarge" => new FileStoreException(reason + " - the service does not accept a file this large.", response.StatusCode) { ErrorCode = code },
            _ => new FileStoreException(reason, response.StatusCode) { ErrorCode = code }
        };
        throw error;
    }

    /// <summary>
    /// An out-of-space answer: status 507, or one of the quota and storage-full codes
    /// that S3 and S3 compatible servers send.
    /// </summary>
    private static bool IsOutOfSpace(HttpStatusCode? status, string? code) =>
        status == HttpStatusCode.InsufficientStorage
        || code is "QuotaExceeded" or "XMinioStorageFull" or "XMinioAdminBucketQuotaExceeded";

    private static string ServiceLocation(StorageEndpoint endpoint)
    {
        var location = (endpoint.Location ?? string.Empty).Trim();
        if (location.Length == 0)
            throw new ArgumentException("An S3 destination needs a service URL.", nameof(endpoint));
        if (!location.Contains("://", StringComparison.Ordinal))
            location = (endpoint.UseSsl ? "https://" : "http://") + location;
        return location.TrimEnd('/');
    }

    /// <summary>Addresses the bucket either way: path style (<c>location/bucket/</c>) or, for AWS S3, <c>{bucket}.s3.{region}.amazonaws.com/</c>.</summary>
    private static Uri BuildBucketUri(StorageEndpoint endpoint)
    {
        var location = ServiceLocation(endpoint);
        if (endpoint.S3VirtualHostedStyle)
        {
            var builder = new UriBuilder(location);
            var bucket = endpoint.BucketName.Trim().ToLowerInvariant();
            if (Uri.CheckHostName(bucket + "." + builder.Host) != UriHostNameType.Dns)
                throw new ArgumentException("The bucket name cannot be part of a host name.", nameof(endpoint));
            builder.Host = bucket + "." + builder.Host;
            builder.Path = builder.Path.TrimEnd('/') + "/";
            return builder.Uri;
        }
        var path = AwsSignatureV4.UriEncode(endpoint.BucketName.Trim(), encodeSlash: false);
        return new Uri(location + "/" + path + "/");
    }

    /// <summary>Which region the first request is signed for: the configured one, the one AWS's host name names, and <c>us-east-1</c> for everything else.</summary>
    private static string ResolveInitialRegion(StorageEndpoint endpoint, Uri baseUri)
    {
        if (!string.IsNullOrWhiteSpace(endpoint.Region))
            return endpoint.Region.Trim();
        return DeriveRegionFromHost(baseUri.Host) ?? "us-east-1";
    }

    /// <summary>
    /// The region AWS's host name names - <c>s3.eu-central-1.amazonaws.com</c>, the
    /// dualstack and FIPS forms, and the bucket-first forms - or <c>null</c> for any
    /// host that names none (an addressed endpoint answers wherever it is pointed).
    /// </summary>
    private static string? DeriveRegionFromHost(string host)
    {
        if (string.IsNullOrEmpty(host))
            return null;
        if (host.IndexOf("amazonaws.com", StringComparison.OrdinalIgnoreCase) < 0)
            return null;
        var labels = host.Split('.');
        // Explicit region labels win: "s3-eu-central-1" and "s3.eu-central-1".
        foreach (var label in labels)
            if (label.StartsWith("s3-", StringComparison.OrdinalIgnoreCase) && label.Length > 3)
                return label[3..];
        for (var index = 0; index < labels.Length - 1; index++)
            if (string.Equals(labels[index], "s3", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(labels[index + 1], "amazonaws", StringComparison.OrdinalIgnoreCase))
                return labels[index + 1];
        return null;
    }

    /// <summary>
    /// Adopts the region the service reports for a rejected request - from its headers,
    /// or else from its error document - so the very next request is signed for where
    /// the bucket lives rather than failing the same way. Returns whether a different
    /// region was adopted.
    /// </summary>
    private bool TryAdoptReportedRegion(HttpResponseMessage response, RequestDeadline deadline, string what)
    {
        string? reported = null;
        if (response.Headers.TryGetValues("x-amz-bucket-region", out var values))
            foreach (var value in values)
            {
                reported = value;
                break;
            }
        if (string.IsNullOrWhiteSpace(reported))
            try
            {
                reported = ParseElement(ReadBody(response, deadline, what), "Region");
            }
            catch (IOException) { }
            catch (HttpRequestException) { }
        reported = reported?.Trim();
        if (string.IsNullOrEmpty(reported) || string.Equals(reported, _region, StringComparison.OrdinalIgnoreCase))
            return false;
        _region = reported;
        return true;
    }

    private static string NormalizePrefix(string? prefix)
    {
        // Backslashes pasted from Windows paths are the most likely mistake here, and
        // they would otherwise become part of the object key silently.
        var normalized = (prefix ?? string.Empty).Replace('\\', '/').Trim('/', ' ');
        return normalized.Length == 0 ? string.Empty : normalized + "/";
    }

    private Uri BuildUri(string key, string? query = null)
    {
        var baseUrl = _baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        var objectPath = key.Length == 0 ? string.Empty : "/" + AwsSignatureV4.UriEncode(key, encodeSlash: true);
        var queryPart = string.IsNullOrEmpty(query) ? string.Empty : "?" + query;
        // The base address ends at the bucket, so a request for its root needs the
        // trailing slash back.
        if (objectPath.Length == 0)
            baseUrl += "/";
        return new Uri(baseUrl + objectPath + queryPart);
    }

    private string ToKey(string relativePath)
    {
        // Callers use Windows style separators; S3 keys always use forward slashes.
        var normalized = (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
        return _prefix + normalized;
    }

    private string ToRelativePath(string key)
    {
        var normalized = key ?? string.Empty;
        if (_prefix.Length > 0 && normalized.StartsWith(_prefix, StringComparison.Ordinal))
            normalized = normalized[_prefix.Length..];
        return normalized.Replace('/', '\\');
    }

    private static string ToMetadataStamp(DateTime utc) => utc.ToString("o", CultureInfo.InvariantCulture);

    private static DateTime ReadLastWriteTime(HttpResponseMessage response)
    {
        if (response.Headers.TryGetValues(LastWriteMetadataHeader, out var values))
            foreach (var value in values)
                if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                    return parsed;
        // Objects uploaded outside this store carry no stamp; the service's own
        // Last-Modified is then the best answer available.
        return response.Content.Headers.LastModified?.UtcDateTime ?? DateTime.MinValue;
    }

    /// <summary>A body stream that stays registered with the watchdog for as long as it is being read, which the whole-request cancel of a buffered read cannot give.</summary>
    internal sealed class ResponseStream : Stream
    {
        private readonly HttpResponseMessage _response;
        private readonly RequestDeadline _deadline;
        private readonly string _what;
        private readonly Stream _inner;

        public ResponseStream(HttpResponseMessage response, RequestDeadline deadline, string what)
        {
            _response = response;
            _deadline = deadline;
            _what = what;
            try
            {
                _inner = response.Content.ReadAsStreamAsync(deadline.Token).GetAwaiter().GetResult();
            }
            catch (Exception error) when (deadline.Expired)
            {
                throw deadline.TimedOut(what, error);
            }
            // The watchdog only judges the stream while the consumer is pulling reads
            // out of it; a caller may wait between `OpenRead` and the first `Read` as
            // long as it sees fit. The first `Read` re-arms it.
            _deadline.Pause();
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _response.Content.Headers.ContentLength ?? throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            _deadline.Extend();
            try
            {
                return _inner.ReadAsync(buffer, offset, count, _deadline.Token).GetAwaiter().GetResult();
            }
            catch (Exception error) when (_deadline.Expired)
            {
                throw _deadline.TimedOut(_what, error);
            }
            finally
            {
                // Back to idle between reads: a consumer that stops pulling must not
                // trip the watchdog, and the next read re-arms the full window.
                _deadline.Pause();
            }
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
                _response.Dispose();
                _deadline.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
