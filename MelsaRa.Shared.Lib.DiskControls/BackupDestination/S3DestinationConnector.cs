/*
 * Tests whether an S3 destination can be reached, in two ways. TestAccessAsync builds a
 * StorageEndpoint from the full settings and runs one DestinationProbe through an S3FileStore on a
 * pool thread, turning bad configuration and cancellation into failure results. The
 * TestConnectionAsync overloads instead send one HEAD request to the URI built from endpoint,
 * bucket and SSL flag, and map the HTTP status to a result. Both report InvalidConfiguration when
 * the endpoint yields an empty string.
 */
using System.Net.Http;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public static class S3DestinationConnector
{
    /// <summary>
    /// Serves as the store timeout in TestAccessAsync and as the HttpClient timeout, so either test
    /// gives up after 15 seconds.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    private const string UserAgent = "MelsaRa-Backup/1.0";

    public static string BuildDestinationUri(string endpoint, string bucketName, bool useSsl)
        => BackupDestinationUri.BuildS3Uri(endpoint, bucketName, useSsl);

    /// <summary>One live call through the same <see cref="S3FileStore"/> path sync uses.</summary>
    public static Task<DestinationConnectionResult> TestAccessAsync(
        string endpoint, string region, string bucketName, string pathPrefix,
        string accessKeyId, string secretAccessKey, bool useSsl, CancellationToken cancellationToken = default)
    {
        // An empty normalized endpoint ends the test at once with a completed task, before any
        // store is created.
        string location = BackupDestinationUri.NormalizeEndpointUrl(endpoint, useSsl);
        if (location.Length == 0)
            return Task.FromResult(DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration));

        // Text fields are trimmed and nulls become empty strings; the secret is passed untrimmed.
        // Zero transient retries make the test a single attempt.
        StorageEndpoint storage = new()
        {
            Kind = "s3",
            Location = location,
            UseSsl = useSsl,
            Region = region?.Trim() ?? string.Empty,
            BucketName = bucketName?.Trim() ?? string.Empty,
            Prefix = pathPrefix?.Trim() ?? string.Empty,
            UserName = accessKeyId?.Trim() ?? string.Empty,
            Secret = secretAccessKey ?? string.Empty,
            Timeout = DefaultTimeout,
            TransientRetries = 0,
        };

        // The thread hop keeps the store's blocking opener off the caller's context; the probe
        // itself observes the caller's token.
        return Task.Run(() =>
        {
            try
            {
                using S3FileStore store = new(storage);
                return DestinationConnectionResult.FromProbe(
                    DestinationProbe.Run(store, cancellationToken),
                    DestinationConnectionFailure.BucketNotFound);
            }
            catch (Exception ex) when (ex is ArgumentException or UriFormatException)
            {
                // An ArgumentException or UriFormatException from building or probing the store is
                // reported as InvalidConfiguration; any other exception faults the returned task.
                return DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration);
            }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException is reported as Timeout rather than leaving the
                // task cancelled.
                return DestinationConnectionResult.Failed(DestinationConnectionFailure.Timeout);
            }
        }, CancellationToken.None);
    }

    public static Task<DestinationConnectionResult> TestConnectionAsync(
        BackupDestination destination,
        CancellationToken cancellationToken = default)
    {
        // Because this overload is not async, a null destination throws to the caller immediately
        // instead of faulting a task.
        if (destination is null)
            throw new ArgumentNullException(nameof(destination));

        return TestConnectionAsync(
            destination.S3Endpoint,
            destination.S3BucketName,
            destination.S3UseSsl,
            cancellationToken);
    }

    /// <summary>
    /// Sends no credentials, so it only checks that the endpoint and bucket answer; a 403 counts as
    /// reachable.
    /// </summary>
    public static async Task<DestinationConnectionResult> TestConnectionAsync(
        string endpoint,
        string bucketName,
        bool useSsl,
        CancellationToken cancellationToken = default)
    {
        string uri = BuildDestinationUri(endpoint, bucketName, useSsl);
        if (uri.Length == 0)
            return DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration);

        try
        {
            using HttpClientHandler handler = new();

            // Default certificate validation stays in place.
            using HttpClient client = new(handler)
            {
                Timeout = DefaultTimeout,
            };
            client.DefaultRequestHeaders.Add("User-Agent", UserAgent);

            using HttpRequestMessage request = new(HttpMethod.Head, uri);
            using HttpResponseMessage response = await client.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            // A 2xx directly indicates reachable. 403 may still mean reachable (auth handled
            // at sync time); treat as a soft success here since endpoint+bucket were resolved.
            if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                return DestinationConnectionResult.Ok();

            // For example, 401 gives AuthenticationFailed, 404 gives BucketNotFound, and any other
            // non-success status such as 500 gives Unknown.
            return response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => DestinationConnectionResult.Failed(DestinationConnectionFailure.AuthenticationFailed),
                System.Net.HttpStatusCode.NotFound => DestinationConnectionResult.Failed(DestinationConnectionFailure.BucketNotFound),
                _ => DestinationConnectionResult.Failed(DestinationConnectionFailure.Unknown),
            };
        }
        catch (Exception ex)
        {
            // Network errors, the HttpClient timeout and cancellation all end here and are mapped
            // by FromException.
            return DestinationConnectionResult.FromException(ex);
        }
    }
}
