namespace MelsaRa.SafeErase.Function.Agent.Models;

/// <summary>
/// Keeps the cancellation tokens of the requests an agent is currently executing, so a
/// <c>Cancel</c> request arriving on another connection can reach them.
/// </summary>
public sealed class AgentRequestCancellation
{
    /// <summary>
    /// For how long a cancel that names some other request is remembered (see <see cref="Cancel"/>).
    /// </summary>
    public static readonly TimeSpan EarlyCancelLifetime = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The bound on remembered cancels. When it is reached, the oldest remembered cancel is dropped.
    /// </summary>
    public const int MaxEarlyCancels = 256;

    /// <summary>
    /// The clock can be injected so the one-minute expiry of remembered cancels can be driven
    /// without waiting for real time.
    /// </summary>
    private readonly Func<DateTime> _utcNow;

    private readonly object _lock = new();

    /// <summary>
    /// One entry per request the agent knows about, running or remembered, told apart by the SID of the
    /// connection that sent it.
    /// </summary>
    private readonly Dictionary<string, (CancellationTokenSource source, string? ownerSid)> _running =
        new(StringComparer.Ordinal);
    /// <summary>
    /// These are cancels that named an id not running at the time. forAnyone records that an
    /// administrator sent the cancel, so it later matches a request of any account.
    /// </summary>
    private readonly Dictionary<string, (DateTime at, string? ownerSid, bool forAnyone)> _earlyCancels =
        new(StringComparer.Ordinal);

    public AgentRequestCancellation(Func<DateTime>? utcNow = null)
    {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// The number of requests currently being executed.
    /// </summary>
    public int RunningCount { get { lock (_lock) return _running.Count; } }

    /// <summary>
    /// Registers a request so it can be cancelled.
    /// </summary>
    /// <param name="requestId">The <see cref="AgentRequest.RequestId"/> that addresses it.</param>
    /// <param name="cancellationToken">
    /// The request's own deadline, linked with the explicit <see cref="Cancel"/> -
    /// typically the connection's cancellation token.
    /// </param>
    /// <param name="ownerSid">
    /// The SID of the connection asking. A cancel is matched to the account its target request
    /// came from.
    /// </param>
    /// <returns>Dispose it once the request is answered.</returns>
    public Registration Register(string requestId, CancellationToken cancellationToken, string? ownerSid = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(requestId);

        // The source is created outside the lock and disposed before the throw, so a rejected
        // registration leaks nothing.
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bool cancelNow;
        lock (_lock)
        {
            if (_running.TryGetValue(requestId, out var existing)
                && !SameAccount(existing.ownerSid, ownerSid))
            {
                // The agent gave this id BUSY in its dispatcher; this is only the backstop for a race.
                source.Dispose();
                throw new InvalidOperationException(
                    $"Request {requestId} of another account is running.");
            }

            // The same account registering an id again replaces the entry. The older
            // Registration's Unregister then leaves the newer entry in place because of its
            // ReferenceEquals check.
            _running[requestId] = (source, ownerSid);
            // A remembered cancel is removed even when it has expired or belongs to another
            // account, so it can never fire later. A cancel remembered at t still applies to a
            // Register at t+60s but not at t+61s.
            cancelNow = _earlyCancels.Remove(requestId, out var early)
                        && _utcNow() - early.at <= EarlyCancelLifetime
                        && (early.forAnyone || SameAccount(ownerSid, early.ownerSid));
        }

        // Cancelled outside the lock so callbacks registered on the token never run while _lock is
        // held.
        if (cancelNow)
        {
            // A cancel for this request arrived before it did - see Cancel. Recorded for the
            // requester an unknown id may belong to.
            source.Cancel();
        }

        return new Registration(this, requestId, source);
    }

    public CancelResult Cancel(string requestId, string? callerSid, bool callerIsAdministrator)
    {
        ArgumentException.ThrowIfNullOrEmpty(requestId);

        CancellationTokenSource source;
        lock (_lock)
        {
            if (!_running.TryGetValue(requestId, out var running))
            {
                // Not (or no longer) running in this agent: remember it for a while.
                // Garbage collection here eh?
                var now = _utcNow();
                // Expired entries are purged only when a new cancel is remembered. ToList copies
                // the keys first, because removing while enumerating the dictionary would throw.
                foreach (var key in _earlyCancels
                                    .Where(e => now - e.Value.at > EarlyCancelLifetime)
                                    .Select(e => e.Key).ToList())
                {
                    _earlyCancels.Remove(key);
                }

                // Eviction happens only when a new id is added, so repeating a cancel for an id
                // already remembered just refreshes its time.
                if (_earlyCancels.Count >= MaxEarlyCancels && !_earlyCancels.ContainsKey(requestId))
                {
                    // MinBy scans all entries, at most 256, to drop the oldest one.
                    _earlyCancels.Remove(_earlyCancels.MinBy(e => e.Value.at).Key);
                }

                _earlyCancels[requestId] = (now, callerSid, callerIsAdministrator);
                return CancelResult.Remembered;
            }

            // Administrators may cancel any running request. An entry with no owner SID matches
            // every caller.
            if (!callerIsAdministrator && !SameAccount(running.ownerSid, callerSid))
            {
                // The agent gave another account BUSY in Register; here the callers differ.
                return CancelResult.Refused;
            }
            source = running.source;
        }
        // The cancel happens outside the lock, so Registration.Dispose can dispose the source in
        // between; the catch below covers that.
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The request finished between lookup and Cancel; there is nothing left to cancel.
        }
        return CancelResult.Cancelled;
    }

    /// <summary>
    /// This in-process overload acts as an administrator. It returns false both when the cancel is
    /// only remembered and when it is refused.
    /// </summary>
    public bool Cancel(string requestId) =>
        Cancel(requestId, callerSid: null, callerIsAdministrator: true) == CancelResult.Cancelled;

    /// <summary>
    /// SIDs compare case-insensitively. A null caller matches only an entry whose owner is also
    /// null.
    /// </summary>
    private static bool SameAccount(string? owner, string? caller) =>
        // An entry without an owner sid (the in-process case) matches any caller.
        owner == null || string.Equals(owner, caller, StringComparison.OrdinalIgnoreCase);

#region NestedEnums_and_Private_Inner_Classes

    public enum CancelResult
    {
        Cancelled,
        Remembered,
        Refused
    }

    public sealed class Registration : IDisposable
    {
        private readonly AgentRequestCancellation _owner;
        private readonly string _requestId;
        private readonly CancellationTokenSource _source;
        private bool _disposed;

        internal Registration(AgentRequestCancellation owner, string requestId, CancellationTokenSource source)
        {
            _owner = owner;
            _requestId = requestId;
            _source = source;
            Token = source.Token;
        }

        public CancellationToken Token { get; }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Unregistering before disposing stops later Cancel calls from finding a disposed
            // source.
            _owner.Unregister(_requestId, _source);
            _source.Dispose();
        }
    }

#endregion

    private void Unregister(string requestId, CancellationTokenSource source)
    {
        lock (_lock)
        {
            // The reference check keeps a late Dispose from removing a newer registration made
            // under the same id.
            if (_running.TryGetValue(requestId, out var current) && ReferenceEquals(current.source, source))
            {
                _running.Remove(requestId);
            }
        }
    }
}
