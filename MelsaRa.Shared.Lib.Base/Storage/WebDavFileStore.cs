using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// A folder on a WebDAV server (RFC 4918), over HTTP or HTTPS: PROPFIND to look, PUT/GET to write and read, MKCOL,
/// MOVE and DELETE to arrange. <see cref="StorageEndpoint.Location"/> is the absolute URL of the folder.
/// </summary>
public sealed class WebDavFileStore : IFileStore
{
    private const string PropFindBody =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        "<D:propfind xmlns:D=\"DAV:\"><D:prop>" +
        "<D:resourcetype/><D:getcontentlength/><D:getlastmodified/><D:getetag/>" +
        "</D:prop></D:propfind>";

    private const string QuotaPropFindBody =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        "<D:propfind xmlns:D=\"DAV:\"><D:prop>" +
        "<D:quota-available-bytes/><D:quota-used-bytes/>" +
        "</D:prop></D:propfind>";

    private static readonly HttpMethod PropFind = new("PROPFIND");
    private static readonly HttpMethod MkCol = new("MKCOL");
    private static readonly HttpMethod MoveMethod = new("MOVE");

    private readonly StorageEndpoint _endpoint;
    private readonly HttpClient _client;
    /// <summary>The folder's URL, ending with a slash so that relative paths resolve below it.</summary>
    private readonly Uri _baseUri;

    public WebDavFileStore(StorageEndpoint endpoint)
    {
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        var location = (endpoint.Location ?? string.Empty).Trim();
        if (location.Length == 0)
            throw new ArgumentException("A WebDAV destination needs the URL of its folder.", nameof(endpoint));
        if (!location.Contains("://", StringComparison.Ordinal))
            location = (endpoint.UseSsl ? "https://" : "http://") + location;
        _baseUri = new Uri(location.TrimEnd('/') + "/");

        var handler = new HttpClientHandler
        {
            // Answers the server's Basic or Digest challenge; once it has, later requests carry the
            // credentials up front instead of sending every body twice.
            Credentials = new NetworkCredential(endpoint.UserName ?? string.Empty, endpoint.Secret ?? string.Empty),
            PreAuthenticate = true
        };
        ServerCertificates.Apply(handler, endpoint);
        _client = new HttpClient(handler)
        {
            // The per-request deadline is the watchdog's, as in S3FileStore.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        _client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MelsaRa-Backup/1.0");
    }

    public string Root => _baseUri.ToString().TrimEnd('/');
    public bool IsLocalFileSystem => false;
    /// <summary>Plain WebDAV cannot set <c>getlastmodified</c>; the server stamps the time of the upload.</summary>
    public bool PreservesTimestamps => false;
    public bool HasRealDirectories => true;

    // --- operations -------------------------------------------------------

    public void EnsureAvailable(CancellationToken cancellationToken = default)
    {
        var what = "PROPFIND " + Root;
        using var deadline = Deadline(cancellationToken);
        using var request = CreatePropFind(BuildUri(string.Empty, collection: true), "0", PropFindBody);
        using var response = Send(request, deadline, what);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new FileStoreException($"The folder '{_baseUri.AbsolutePath}' does not exist at {_baseUri.Host}.", response.StatusCode);
        EnsureSuccess(response, what);
    }

    public bool FileExists(string relativePath, CancellationToken cancellationToken = default)
    {
        var entry = GetEntry(relativePath, cancellationToken);
        return entry is not null && !entry.IsDirectory;
    }

    public bool DirectoryExists(string relativePath, CancellationToken cancellationToken = default) =>
        GetEntry(relativePath, cancellationToken)?.IsDirectory == true;

    public void CreateDirectory(string relativePath, CancellationToken cancellationToken = default)
    {
        // MKCOL creates one level only, so every missing folder on the way is created in turn.
        var path = string.Empty;
        foreach (var segment in Segments(relativePath))
        {
            path = path.Length == 0 ? segment : path + "\\" + segment;
            if (DirectoryExists(path, cancellationToken))
                continue;
            var what = "MKCOL " + path;
            using var deadline = Deadline(cancellationToken);
            using var request = new HttpRequestMessage(MkCol, BuildUri(path, collection: true));
            using var response = Send(request, deadline, what);
            EnsureSuccess(response, what);
        }
    }

    public FileStoreEntry? GetEntry(string relativePath, CancellationToken cancellationToken = default)
    {
        foreach (var entry in PropFindEntries(relativePath, "0", cancellationToken))
            return entry;
        return null;
    }

    public IEnumerable<FileStoreEntry> Enumerate(string relativePath, bool recursive, CancellationToken cancellationToken = default)
    {
        var folder = string.Join("\\", Segments(relativePath));
        foreach (var entry in PropFindEntries(folder, "1", cancellationToken))
        {
            // Depth 1 answers for the folder itself as well.
            if (string.Equals(entry.RelativePath, folder, StringComparison.Ordinal))
                continue;
            yield return entry;
            if (recursive && entry.IsDirectory)
                foreach (var child in Enumerate(entry.RelativePath, true, cancellationToken))
                    yield return child;
        }
    }

    public void WriteFile(string localSourcePath, string relativeTargetPath, bool overwrite, FileStoreProgress? progress = null, CancellationToken cancellationToken = default)
    {
        if (!overwrite && FileExists(relativeTargetPath, cancellationToken))
            throw new IOException($"The file '{relativeTargetPath}' already exists.");

        var source = new FileInfo(localSourcePath);
        if (!source.Exists)
            throw new FileNotFoundException("The file to upload does not exist.", localSourcePath);

        using (var stream = File.OpenRead(source.FullName))
            TransientRetry.Run(_endpoint, cancellationToken, () => Put(relativeTargetPath, stream, source.Length, progress, cancellationToken));
        progress?.Invoke(source.Length, source.Length);
    }

    public void WriteBytes(string relativePath, byte[] content, CancellationToken cancellationToken = default)
    {
        var body = content ?? Array.Empty<byte>();
        using var stream = new MemoryStream(body, writable: false);
        Put(relativePath, stream, body.Length, null, cancellationToken);
    }

    public Stream OpenRead(string relativePath, CancellationToken cancellationToken = default)
    {
        var what = "GET " + relativePath;
        var deadline = Deadline(cancellationToken);
        HttpResponseMessage? response = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BuildUri(relativePath));
            response = Send(request, deadline, what);
            EnsureSuccess(response, what, missingIsNotFound: true);
            return new S3FileStore.ResponseStream(response, deadline, what);
        }
        catch
        {
            response?.Dispose();
            deadline.Dispose();
            throw;
        }
    }

    public void DeleteFile(string relativePath, CancellationToken cancellationToken = default) =>
        Delete(BuildUri(relativePath), "DELETE " + relativePath, cancellationToken);

    /// <summary>A WebDAV DELETE of a folder always takes its content along.</summary>
    public void DeleteDirectory(string relativePath, bool recursive, CancellationToken cancellationToken = default) =>
        Delete(BuildUri(relativePath, collection: true), "DELETE " + relativePath, cancellationToken);

    public void Move(string relativeSourcePath, string relativeTargetPath, CancellationToken cancellationToken = default)
    {
        var what = "MOVE " + relativeSourcePath;
        using var deadline = Deadline(cancellationToken);
        using var request = new HttpRequestMessage(MoveMethod, BuildUri(relativeSourcePath));
        request.Headers.TryAddWithoutValidation("Destination", BuildUri(relativeTargetPath).AbsoluteUri);
        // As S3FileStore's copy, the move replaces a file already at the target.
        request.Headers.TryAddWithoutValidation("Overwrite", "T");
        using var response = Send(request, deadline, what);
        EnsureSuccess(response, what, missingIsNotFound: true);
    }

    public void SetLastWriteTimeUtc(string relativePath, DateTime lastWriteTimeUtc, CancellationToken cancellationToken = default)
    {
        // getlastmodified is a live property the server keeps; a client cannot set it.
    }

    /// <summary>The quota the server reports for the folder; null when it reports none.</summary>
    public (long TotalBytes, long FreeBytes)? GetCapacity(CancellationToken cancellationToken = default)
    {
        var what = "PROPFIND quota " + Root;
        using var deadline = Deadline(cancellationToken);
        using var request = CreatePropFind(BuildUri(string.Empty, collection: true), "0", QuotaPropFindBody);
        using var response = Send(request, deadline, what);
        EnsureSuccess(response, what);
        var document = ParseMultiStatus(S3FileStore.ReadBody(response, deadline, what), what);
        var available = FindLong(document, "quota-available-bytes");
        var used = FindLong(document, "quota-used-bytes");
        if (available is null or < 0 || used is null or < 0)
            return null;
        var total = used.Value + available.Value;
        return total <= 0 ? null : (total, available.Value);
    }

    public void Dispose() => _client.Dispose();

    // --- requests ---------------------------------------------------------

    private void Put(string relativePath, Stream content, long length, FileStoreProgress? progress, CancellationToken cancellationToken)
    {
        var what = "PUT " + relativePath;
        using var deadline = Deadline(cancellationToken);
        // Every chunk that is handed over pushes the watchdog on, as in S3FileStore.
        var progressWithWatch = new FileStoreProgress((sent, total) =>
        {
            deadline.Extend();
            return progress is null || progress(sent, total);
        });
        using var request = new HttpRequestMessage(HttpMethod.Put, BuildUri(relativePath));
        request.Content = new ProgressStreamContent(content, length, progressWithWatch, deadline.Token);
        using var response = Send(request, deadline, what);
        EnsureSuccess(response, what);
    }

    /// <summary>Removes a file or a folder; one that is not there already is not an error.</summary>
    private void Delete(Uri uri, string what, CancellationToken cancellationToken)
    {
        using var deadline = Deadline(cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Delete, uri);
        using var response = Send(request, deadline, what);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;
        EnsureSuccess(response, what);
    }

    /// <summary>The entries a PROPFIND of this depth reports; nothing when the path is not there.</summary>
    private List<FileStoreEntry> PropFindEntries(string relativePath, string depth, CancellationToken cancellationToken)
    {
        var what = "PROPFIND " + relativePath;
        var entries = new List<FileStoreEntry>();
        string body;
        using (var deadline = Deadline(cancellationToken))
        using (var request = CreatePropFind(BuildUri(relativePath, collection: depth != "0"), depth, PropFindBody))
        using (var response = Send(request, deadline, what))
        {
            if (response.StatusCode == HttpStatusCode.NotFound)
                return entries;
            EnsureSuccess(response, what);
            body = S3FileStore.ReadBody(response, deadline, what);
        }

        foreach (var answer in ParseMultiStatus(body, what).Descendants())
        {
            if (answer.Name.LocalName != "response")
                continue;
            var href = ChildValue(answer, "href");
            if (string.IsNullOrEmpty(href))
                continue;
            XElement? properties = null;
            foreach (var propstat in answer.Elements())
                if (propstat.Name.LocalName == "propstat" && (ChildValue(propstat, "status") ?? " 200 ").Contains(" 200 ", StringComparison.Ordinal))
                    properties = propstat.Elements().FirstOrDefault(e => e.Name.LocalName == "prop");
            if (properties is null)
                continue;

            var isDirectory = properties.Elements().Any(e => e.Name.LocalName == "resourcetype"
                && e.Elements().Any(t => t.Name.LocalName == "collection"));
            long.TryParse(ChildValue(properties, "getcontentlength"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var length);
            var lastWriteUtc = DateTimeOffset.TryParse(ChildValue(properties, "getlastmodified"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var modified) ? modified.UtcDateTime : DateTime.MinValue;
            var eTag = ChildValue(properties, "getetag");
            entries.Add(new FileStoreEntry(ToRelativePath(href), isDirectory, isDirectory ? 0 : length, lastWriteUtc)
            {
                ETag = string.IsNullOrEmpty(eTag) ? null : eTag
            });
        }
        return entries;
    }

    private static HttpRequestMessage CreatePropFind(Uri uri, string depth, string body)
    {
        var request = new HttpRequestMessage(PropFind, uri);
        request.Headers.Add("Depth", depth);
        request.Content = new StringContent(body, Encoding.UTF8, "application/xml");
        return request;
    }

    private RequestDeadline Deadline(CancellationToken cancellationToken) =>
        new(_endpoint.Timeout, cancellationToken);

    private HttpResponseMessage Send(HttpRequestMessage request, RequestDeadline deadline, string what)
    {
        try
        {
            return _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).GetAwaiter().GetResult();
        }
        catch (Exception error) when (deadline.Expired)
        {
            throw deadline.TimedOut(what, error);
        }
    }

    /// <summary>Maps a failed answer the way S3FileStore does, so <see cref="DestinationProbe.Classify"/> reads both alike.</summary>
    private static void EnsureSuccess(HttpResponseMessage response, string what, bool missingIsNotFound = false)
    {
        if (response.IsSuccessStatusCode)
            return;
        var reason = $"{what} failed: {(int)response.StatusCode} {response.ReasonPhrase}";
        Exception error = response.StatusCode switch
        {
            HttpStatusCode.InsufficientStorage => new FileStoreFullException(reason + " - the destination is out of space.", response.StatusCode),
            HttpStatusCode.Unauthorized => new UnauthorizedAccessException(reason),
            HttpStatusCode.Forbidden => new UnauthorizedAccessException(reason),
            HttpStatusCode.NotFound when missingIsNotFound => new FileNotFoundException(reason),
            _ => new FileStoreException(reason, response.StatusCode)
        };
        throw error;
    }

    // --- paths ------------------------------------------------------------

    private static IEnumerable<string> Segments(string? relativePath) =>
        (relativePath ?? string.Empty).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The URL of a path below the folder, each segment escaped; a collection's ends with a slash.</summary>
    private Uri BuildUri(string? relativePath, bool collection = false)
    {
        var path = string.Join("/", Segments(relativePath).Select(Uri.EscapeDataString));
        return new Uri(_baseUri, path.Length > 0 && collection ? path + "/" : path);
    }

    /// <summary>The path relative to the folder, with Windows separators, of an <c>href</c> the server answered with.</summary>
    private string ToRelativePath(string href)
    {
        var path = Uri.UnescapeDataString(new Uri(_baseUri, href).AbsolutePath);
        var root = Uri.UnescapeDataString(_baseUri.AbsolutePath);
        if (path.StartsWith(root, StringComparison.Ordinal))
            path = path[root.Length..];
        else if (path.TrimEnd('/') == root.TrimEnd('/'))
            path = string.Empty;
        return path.Trim('/').Replace('/', '\\');
    }

    private static XDocument ParseMultiStatus(string body, string what)
    {
        var unreadable = what + ": the server's answer is not a WebDAV multistatus.";
        XDocument document;
        try { document = XDocument.Parse(body); }
        catch (XmlException error) { throw new FileStoreException(unreadable, null, error); }
        if (document.Root?.Name.LocalName != "multistatus")
            throw new FileStoreException(unreadable);
        return document;
    }

    private static string? ChildValue(XElement parent, string localName)
    {
        foreach (var child in parent.Elements())
            if (child.Name.LocalName == localName)
                return child.Value;
        return null;
    }

    private static long? FindLong(XDocument document, string localName)
    {
        foreach (var element in document.Descendants())
            if (element.Name.LocalName == localName
                && long.TryParse(element.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                return value;
        return null;
    }
}
