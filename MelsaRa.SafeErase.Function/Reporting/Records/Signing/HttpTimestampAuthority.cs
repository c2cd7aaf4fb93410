using System.Net.Http.Headers;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// A time authority reached with an HTTP request (RFC 3161, media type application/timestamp-query).
/// </summary>
public sealed class HttpTimestampAuthority : ITimestampAuthority
{
    /// <summary>How long a report may be held up while the time is fetched.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// One client is shared by every instance. Its own timeout is turned off so only the
    /// per-request token applies.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        // Our own timeout, which is in place from the start to the end of the reading of the answer.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    private readonly Uri _url;
    private readonly TimeSpan _timeout;

    public HttpTimestampAuthority(Uri url, TimeSpan? timeout = null)
    {
        // ValidateUrl returns null for an unusable address, and the constructor then throws.
        _url = RecordTimestamping.ValidateUrl(url?.ToString()) ?? throw new ArgumentException("Not an http or https URL of a timestamp authority.", nameof(url));
        _timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>The web address of the authority.</summary>
    public Uri Url => _url;

    public byte[] Request(byte[] timestampRequest)
    {
        // A single token covers both the POST and the reading of the answer, so the whole exchange
        // takes at most _timeout (10 s by default). When it expires, a cancellation exception is
        // thrown.
        using var timeout = new CancellationTokenSource(_timeout);
        using var content = new ByteArrayContent(timestampRequest);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");

        using HttpResponseMessage response = Client.PostAsync(_url, content, timeout.Token).GetAwaiter().GetResult();
        // Any status other than 2xx throws here, before the body is read.
        response.EnsureSuccessStatusCode();
        return response.Content.ReadAsByteArrayAsync(timeout.Token).GetAwaiter().GetResult();
    }
}
