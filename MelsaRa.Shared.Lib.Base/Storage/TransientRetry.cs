using System.Net;
using System.Net.Http;
using System.Security.Authentication;

namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// Repeats a request that failed for a passing reason - a timeout, a connection failure, a 5xx answer - up to
    /// <see cref="StorageEndpoint.TransientRetries"/> more times. A cancellation or a refusal is never repeated.
    /// </summary>
    internal static class TransientRetry
    {
        public static T Run<T>(StorageEndpoint endpoint, CancellationToken cancellationToken, Func<T> action)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return action();
                }
                catch (Exception error) when (attempt < endpoint.TransientRetries && IsTransient(error, cancellationToken))
                {
                    // A short pause, doubling with every attempt, gives a busy service room to recover.
                    if (cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1 << Math.Min(attempt, 5))))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
            }
        }

        public static void Run(StorageEndpoint endpoint, CancellationToken cancellationToken, Action action)
        {
            Run(endpoint, cancellationToken, () =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// True when an upload that failed this way is worth continuing later: its parts and its resume state are kept.
        /// </summary>
        public static bool IsWorthResuming(Exception error, CancellationToken cancellationToken)
        {
            return IsTransient(error, cancellationToken);
        }

        private static bool IsTransient(Exception error, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            switch (error)
            {
                case FileStoreFullException:
                case FileStoreArchivedException:
                    return false;
                case FileStoreException store:
                    return store.IsTimeout || (store.StatusCode is HttpStatusCode status && (int) status >= 500);
                case HttpRequestException http:
                    // A certificate that is not trusted stays untrusted on the next attempt.
                    for (var inner = http.InnerException; inner != null; inner = inner.InnerException)
                    {
                        if (inner is AuthenticationException)
                        {
                            return false;
                        }
                    }
                    return true;
                default:
                    return false;
            }
        }
    }
}
