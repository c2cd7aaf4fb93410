namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// The watchdog of one request: cancels it once it has made no progress for the endpoint's timeout. Every chunk
    /// that moves re-arms it, so a long transfer that keeps moving never times out.
    /// </summary>
    internal sealed class RequestDeadline : IDisposable
    {
        private readonly TimeSpan _timeout;
        private readonly CancellationToken _callerToken;
        private readonly CancellationTokenSource _watchdog = new CancellationTokenSource();
        private readonly CancellationTokenSource _linked;

        public RequestDeadline(TimeSpan timeout, CancellationToken token)
        {
            // No timeout set means no watchdog: the request waits for as long as it takes.
            _timeout = timeout > TimeSpan.Zero ? timeout : System.Threading.Timeout.InfiniteTimeSpan;
            _callerToken = token;
            _linked = CancellationTokenSource.CreateLinkedTokenSource(token, _watchdog.Token);
            Extend();
        }

        /// <summary>Cancels when the caller cancels or the watchdog fires.</summary>
        public CancellationToken Token => _linked.Token;

        /// <summary>True when the watchdog fired, not the caller.</summary>
        public bool Expired => _watchdog.IsCancellationRequested && !_callerToken.IsCancellationRequested;

        /// <summary>Re-arms the full window.</summary>
        public void Extend()
        {
            _watchdog.CancelAfter(_timeout);
        }

        /// <summary>Stops the watchdog while the consumer is idle; the next <see cref="Extend"/> re-arms it.</summary>
        public void Pause()
        {
            _watchdog.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
        }

        /// <summary>The failure to report for a request the watchdog cancelled.</summary>
        public Exception TimedOut(string what, Exception inner)
        {
            var message = what + " timed out: nothing moved for " + _timeout.TotalSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " seconds.";
            return new FileStoreException(message, null, new TimeoutException(message, inner));
        }

        public void Dispose()
        {
            _linked.Dispose();
            _watchdog.Dispose();
        }
    }
}
