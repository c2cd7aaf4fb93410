/*
 * Tests whether a storage destination is usable and reports the first problem as a
 * DestinationProbeResult. Run checks availability, writes a small uniquely named file and deletes
 * it again, while CheckAccess stops after the availability check. A failing stage is turned by
 * Failed and Classify into a failure class plus the exception message, and a region is attached
 * only when the store is an S3FileStore. Exceptions raised after the caller's token is cancelled
 * are not caught and reach the caller.
 */
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;

namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// What the application needs from the result of a destination test.
    /// </summary>
    public sealed record DestinationProbeResult(
        DestinationProbeFailure Failure,
        string Detail = null,
        string Region = null)
    {
        /// <summary>True when the destination completed the requested permissions check.</summary>
        public bool Success
        {
            // Detail can still be set when this is true, because Run puts a cleanup warning there.
            get { return Failure == DestinationProbeFailure.None; }
        }
    }

    /// <summary>
    /// Verifies a destination and classifies the first problem it finds.
    /// </summary>
    /// <remarks>
    /// Classification stops at the first failure.
    /// </remarks>
    public static class DestinationProbe
    {
        internal static string ProbeName()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call yields a different
            // file name.
            return ".nordwell-connection-test-" + Guid.NewGuid().ToString("N") + ".tmp";
        }

        private static readonly byte[] ProbeContent = Encoding.ASCII.GetBytes("Nordwell connection test - safe to delete.");

        /// <summary>Runs the write probe against <paramref name="store"/>.</summary>
        public static DestinationProbeResult Run(IFileStore store, CancellationToken cancellationToken = default)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            // The exception filter lets errors through once the token is cancelled, so
            // cancellation reaches the caller instead of being reported as a failure. Passing
            // writing: false makes an access-denied error here count as an authentication failure.
            try
            {
                store.EnsureAvailable(cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                return Failed(ex, writing: false, store: store);
            }

            // The name is made once so that the delete step targets the same file that was just
            // written.
            var name = ProbeName();
            try
            {
                store.WriteBytes(name, ProbeContent, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                return Failed(ex, writing: true, store: store);
            }

            string cleanupWarning = null;
            try
            {
                store.DeleteFile(name, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // The test itself succeeded; leaving a tiny file behind is a warning,
                // not a failure.
                cleanupWarning = "The test file '" + name + "' was written but could not be removed: " + ex.Message;
            }

            // Success with a non-null Detail means the probe file is still in the store.
            return new DestinationProbeResult(DestinationProbeFailure.None, cleanupWarning, RegionOf(store));
        }

        /// <summary>
        /// A cheaper check that does not write anything, for settings screens.
        /// Stops at availability, so it cannot tell access from write permission.
        /// </summary>
        public static DestinationProbeResult CheckAccess(IFileStore store, CancellationToken cancellationToken = default)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            try
            {
                store.EnsureAvailable(cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                return Failed(ex, writing: false, store: store);
            }

            return new DestinationProbeResult(DestinationProbeFailure.None, Region: RegionOf(store));
        }

        /// <summary>
        /// Keeps the raw exception message as Detail so the store's own wording is shown next to
        /// the failure class.
        /// </summary>
        private static DestinationProbeResult Failed(Exception ex, bool writing, IFileStore store)
        {
            return new DestinationProbeResult(Classify(ex, writing), ex.Message, RegionOf(store));
        }

        /// <summary>
        /// Sorts an exception into a user-facing failure class.
        /// </summary>
        /// <remarks>
        /// Internal so the classification can be exercised without a live endpoint.
        /// </remarks>
        internal static DestinationProbeFailure Classify(Exception ex, bool writing)
        {
            // Tested before the FileStoreException branch because this type derives from it and
            // would otherwise be sorted by status code.
            if (ex is FileStoreFullException)
            {
                return DestinationProbeFailure.QuotaExceeded;
            }

            if (ex is UnauthorizedAccessException)
            {
                // The writing flag separates a refused write, where the credentials were accepted,
                // from a refused availability check, where the credentials themselves are taken as
                // bad.
                return writing ? DestinationProbeFailure.NoWritePermission : DestinationProbeFailure.AuthenticationFailed;
            }

            if (ex is FileStoreException store)
            {
                if (store.IsTimeout)
                {
                    return DestinationProbeFailure.Timeout;
                }

                switch (store.StatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        return DestinationProbeFailure.AuthenticationFailed;
                    case HttpStatusCode.Forbidden:
                        return writing ? DestinationProbeFailure.NoWritePermission : DestinationProbeFailure.AuthenticationFailed;
                    case HttpStatusCode.NotFound:
                        return DestinationProbeFailure.NotFound;
                }

                // A FileStoreException with no matching status is classified again by its
                // HttpRequestException cause, so a wrapped TLS failure still becomes
                // CertificateError. A FileStoreException with any other cause falls through every
                // later test and ends as Unknown.
                if (store.InnerException is HttpRequestException inner)
                {
                    return Classify(inner, writing);
                }
            }

            // TaskCanceledException derives from OperationCanceledException, so the second test
            // alone would match both. Through Run and CheckAccess this is reached only while the
            // caller's token is not cancelled, so the cancellation is taken as a timeout.
            if (ex is TaskCanceledException || ex is OperationCanceledException)
            {
                return DestinationProbeFailure.Timeout;
            }

            if (ex is HttpRequestException http)
            {
                // Example: an HttpRequestException whose inner chain holds an
                // AuthenticationException gives CertificateError, and one without it gives
                // Unreachable.
                if (HasInner<AuthenticationException>(http))
                {
                    return DestinationProbeFailure.CertificateError;
                }
                return DestinationProbeFailure.Unreachable;
            }

            return DestinationProbeFailure.Unknown;
        }

        private static bool HasInner<T>(Exception ex) where T : Exception
        {
            // Starts at the inner exception, so the outer exception itself is not tested, and
            // walks the whole chain down to the innermost cause.
            for (var current = ex.InnerException; current != null; current = current.InnerException)
            {
                if (current is T)
                {
                    return true;
                }
            }
            return false;
        }

        private static string RegionOf(IFileStore store)
        {
            // Only S3FileStore exposes a region; every other store, including S3ServiceFileStore,
            // yields null.
            return store is S3FileStore s3 ? s3.Region : null;
        }
    }
}
