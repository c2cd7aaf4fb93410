using System.Net;

namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// A storage failure that can be told apart from an ordinary local I/O problem.
    /// </summary>
    public class FileStoreException : IOException
    {
        /// <summary>
        /// Deriving from IOException means existing catch blocks for IOException also catch store
        /// failures.
        /// </summary>
        public FileStoreException(string message, HttpStatusCode? statusCode = null, Exception innerException = null)
            : base(message, innerException)
        {
            // Stays null for failures that never got a server response.
            StatusCode = statusCode;
        }

        /// <summary>HTTP status when the failure came from a server response, else null.</summary>
        public HttpStatusCode? StatusCode { get; }

        /// <summary>The service's own error code (e.g. "SlowDown"), when present.</summary>
        public string ErrorCode { get; init; }

        /// <summary>True when the failure looks like a timeout rather than an explicit rejection.</summary>
        public bool IsTimeout => InnerException is TimeoutException;
    }

    /// <summary>The destination store has no space for the upload.</summary>
    public sealed class FileStoreFullException : FileStoreException
    {
        /// <summary>
        /// A subclass, so any catch or type test for FileStoreException must come after one for
        /// this type.
        /// </summary>
        public FileStoreFullException(string message, HttpStatusCode? statusCode = null, Exception innerException = null)
            : base(message, statusCode, innerException)
        {
        }
    }

    /// <summary>
    /// An operation needs an archived object to be restored first.
    /// </summary>
    public sealed class FileStoreArchivedException : FileStoreException
    {
        public FileStoreArchivedException(string message, HttpStatusCode? statusCode = null, Exception innerException = null)
            : base(message, statusCode, innerException)
        {
        }
    }

    /// <summary>
    /// The configured bucket could not be used.
    /// </summary>
    public sealed class FileStoreBucketException : FileStoreException
    {
        /// <summary>
        /// Carries no status code and no inner exception.
        /// </summary>
        public FileStoreBucketException(string message)
            : base(message)
        {
        }
    }
}
