namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// Where a store lives and how it is reached: the kind of service, its address, the credentials and the limits of
    /// each request. <see cref="FileStoreFactory"/> picks the store by <see cref="Kind"/>.
    /// </summary>
    public sealed record StorageEndpoint
    {
        /// <summary>The kind of store ("s3", "webdav", "local"); compared case-insensitively.</summary>
        public string Kind { get; init; } = string.Empty;

        /// <summary>The service URL (S3), the URL of the remote folder (WebDAV) or the local path.</summary>
        public string Location { get; init; } = string.Empty;

        /// <summary>Decides the scheme when <see cref="Location"/> names none.</summary>
        public bool UseSsl { get; init; }

        /// <summary>The S3 region requests are signed for; empty = derived from the host, else us-east-1.</summary>
        public string Region { get; init; } = string.Empty;

        /// <summary>The S3 bucket; empty = the service itself with its list of buckets as the root.</summary>
        public string BucketName { get; init; } = string.Empty;

        /// <summary>The folder inside the bucket that is the store root.</summary>
        public string Prefix { get; init; } = string.Empty;

        /// <summary>The account name or access key.</summary>
        public string UserName { get; init; } = string.Empty;

        /// <summary>The password or secret key.</summary>
        public string Secret { get; init; } = string.Empty;

        /// <summary>How long a request may go without any progress before it counts as timed out; HttpClient's own default unless set.</summary>
        public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(100);

        /// <summary>How many more attempts a request gets after a transient failure (timeout, connection failure, 5xx).</summary>
        public int TransientRetries { get; init; } = 3;

        /// <summary>Addresses the bucket as <c>{bucket}.{host}</c> instead of <c>{host}/{bucket}</c>.</summary>
        public bool S3VirtualHostedStyle { get; init; }

        /// <summary>The storage class uploads are placed in; null = the bucket's default.</summary>
        public string? S3StorageClass { get; init; }

        /// <summary>The SHA-256 fingerprint of a server certificate an administrator trusted (see <see cref="ServerCertificates"/>).</summary>
        public string? TrustedCertificateSha256 { get; init; }

        /// <summary>An endpoint for a folder on the local file system.</summary>
        public static StorageEndpoint ForLocalPath(string path)
        {
            return new StorageEndpoint { Kind = "local", Location = path };
        }
    }
}
