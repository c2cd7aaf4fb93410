using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace MelsaRa.SafeErase.Agent.Coordination;

/// <summary>
/// Keeps the client sessions and their running requests, and drops a session that stayed idle past the timeout.
/// The server names the sessions (one per connection); bookkeeping and logging only.
/// </summary>
public class SessionManager : IDisposable
{
    private static readonly TimeSpan DefaultSessionTimeout = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan MaxCleanupInterval = TimeSpan.FromMinutes(1);

    private readonly ILogger _logger;
    private readonly TimeSpan _sessionTimeout;
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly Timer _cleanupTimer;
    private bool _disposed;

    public SessionManager(ILogger logger, TimeSpan? sessionTimeout)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _sessionTimeout = sessionTimeout ?? DefaultSessionTimeout;

        var interval = _sessionTimeout < MaxCleanupInterval ? _sessionTimeout : MaxCleanupInterval;
        _cleanupTimer = new Timer(_ => RemoveIdleSessions(), null, interval, interval);
    }

    /// <summary>
    /// Returns the session of <paramref name="sessionId"/>, started now when it does not exist (yet);
    /// null starts a session with a new id.
    /// </summary>
    public string CreateOrGetSession(string? sessionId)
    {
        var id = string.IsNullOrEmpty(sessionId) ? Guid.NewGuid().ToString("N") : sessionId;
        var session = _sessions.GetOrAdd(id, key =>
        {
            _logger.LogDebug("Session {SessionId} started", key);
            return new Session();
        });
        lock (session)
        {
            session.Touch();
        }
        return id;
    }

    public void RecordOperation(string sessionId, string requestId, string messageType)
    {
        var session = _sessions.GetOrAdd(sessionId, _ => new Session());
        lock (session)
        {
            session.Running[requestId] = messageType;
            session.Touch();
        }
        _logger.LogDebug("Session {SessionId}: request {RequestId} ({MessageType}) started", sessionId, requestId, messageType);
    }

    public void CompleteOperation(string sessionId, string requestId, bool success)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            return;
        }

        string? messageType;
        lock (session)
        {
            session.Running.Remove(requestId, out messageType);
            session.Touch();
        }
        _logger.LogDebug("Session {SessionId}: request {RequestId} ({MessageType}) {Result}",
            sessionId, requestId, messageType, success ? "succeeded" : "failed");
    }

    private void RemoveIdleSessions()
    {
        var now = DateTime.UtcNow;
        foreach (var (id, session) in _sessions)
        {
            lock (session)
            {
                if (session.Running.Count > 0 || now - session.LastActivity < _sessionTimeout
                    || !_sessions.TryRemove(new KeyValuePair<string, Session>(id, session)))
                {
                    continue;
                }
            }
            _logger.LogInformation("Session {SessionId} expired after {Minutes} idle minutes", id, _sessionTimeout.TotalMinutes);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _cleanupTimer.Dispose();
        _sessions.Clear();
        _disposed = true;
    }

    private sealed class Session
    {
        public Dictionary<string, string> Running { get; } = new();

        public DateTime LastActivity { get; private set; } = DateTime.UtcNow;

        public void Touch() => LastActivity = DateTime.UtcNow;
    }
}
