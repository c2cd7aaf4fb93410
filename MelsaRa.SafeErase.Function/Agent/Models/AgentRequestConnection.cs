using System.IO;

namespace MelsaRa.SafeErase.Function.Agent.Models;

/// <summary>
/// Carries the request pipe of one connection and keeps answering after a write falls off it.
/// </summary>
/// <remarks>
/// <para>
/// The request pipe is a message pipe. When the client goes
/// away - window closed, GUI restarted, the cancel connection reset - a write on the pipe throws
/// <see cref="IOException"/>, and after that the pipe is half open: .NET then rejects every later
/// write on it with <see cref="InvalidOperationException"/>, so <c>IsConnected</c>
/// stays <see langword="true"/> although the other end is gone. Reading
/// <c>if (pipe.IsConnected &amp;&amp; pipe.CanWrite)</c> as "the client is still there" therefore fails: the
/// agent would answer into a pipe nobody owns, swallowing that answer's exception, and finish the
/// batch against a client that never saw the last element.
/// </para>
/// <para>
/// That is also why these exceptions are surfaced rather than tolerated: when
/// the read loop keeps consuming requests after the pipeline
/// broke, the death of the connection of regular request pipeline could not be decided.
/// </para>
/// </remarks>
public sealed class AgentRequestConnection : IDisposable
{
    private readonly CancellationTokenSource _source;
    /// <summary>
    /// 0 means healthy and 1 means broken. It is an int so Interlocked.Exchange can flip it exactly
    /// once.
    /// </summary>
    private int _broken;

    public AgentRequestConnection(CancellationToken connectionToken)
    {
        // Linked so that shutting down the connection also cancels Token. Cancelling Token never
        // cancels connectionToken.
        _source = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);
    }

    /// <summary>
    /// Is canceled when the connection is shut down or breaks. The only intent of this var is serve a "is connection breaking" kind of signal.
    /// </summary>
    public CancellationToken Token { get { return _source.Token; } }

    /// <summary>
    /// <see langword="true"/> once a write failed on a dead connection or the connection was shut down.
    /// </summary>
    public bool IsBroken { get { return Volatile.Read(ref _broken) != 0; } }

    /// <summary>
    /// write a response with <paramref name="send"/> and returns true if it went out. If it fails because the connection is gone,
    /// the connection is marked broken and <see cref="Token"/> is canceled; any failure returns false.
    /// </summary>
    public bool TrySend(
        Action send,
        Action<Exception>? onBroken = null,
        Action<Exception>? onError = null)
    {
        ArgumentNullException.ThrowIfNull(send);
        // Once broken, send is never invoked again, so nothing is written into the half-open pipe.
        if (IsBroken)
        {
            return false;
        }
        // IsConnectionFailure selects the catch that runs. InvalidOperationException belongs to it
        // because a half-open pipe throws it on every write after the first failure.
        try
        {
            // The result below is decided entirely by whether the next call throws.
            send();
            return true;
        }
        catch (Exception ex) when (IsConnectionFailure(ex))
        {
            // The whole connection is going down with it - the client is gone or this server instance
            // has stopped - and must not be mistaken for a failure of this one request, whose callers
            // report such a result to a client on the same broken pipe.
            if (Interlocked.Exchange(ref _broken, 1) == 0)
            {
                // Only the first thread that sees the failure reports it and cancels Token.
                // Concurrent failures just return false.
                onBroken?.Invoke(ex);
                try
                {
                    // Cancel, not Dispose: another thread may be writing on it at this very moment, and the token is
                    // also that reader's way on.
                    _source.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // A concurrent dispose already finished the connection's readers.
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception leaves the connection usable for the next response.
            onError?.Invoke(ex);
            return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="ex"/> says that sending failed because the other end of the pipe is gone.
    /// </summary>
    public static bool IsConnectionFailure(Exception ex) => ex is IOException or ObjectDisposedException
        or InvalidOperationException or OperationCanceledException;

    /// <summary>
    /// Dispose does not set IsBroken. A later TrySend still runs send, and if the connection then
    /// fails, the catch around Cancel absorbs the ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _source.Dispose();
    }
}
