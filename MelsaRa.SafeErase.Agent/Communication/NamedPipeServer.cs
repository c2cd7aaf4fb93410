using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MelsaRa.SafeErase.Agent.Coordination;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Platform.Security;

namespace MelsaRa.SafeErase.Agent.Communication;

/// <summary>
/// Serves the clients on the agent's named pipe: one pipe message is one JSON document (<see cref="MessageProtocol"/>),
/// progress messages precede the response of a request, the requests of one connection are served in order and the
/// connections at the same time. The pipe is owned by SYSTEM, which is what the clients check before they send anything.
/// </summary>
public class NamedPipeServer : IDisposable
{
    private const int BufferSize = 64 * 1024;

    /// <summary>
    /// The requests that erase or lead to an erasure: erasing through the service always needs an administrator.
    /// </summary>
    private static readonly HashSet<string> ErasingRequests = new(StringComparer.Ordinal)
    {
        "EraseFreespace", "ProcessTrash", "RunList", "MoveFiles", "EraseRegion", "EraseDisk",
        AgentProtocol.DelFromWebcacheV01MessageType,
        AgentProtocol.PrepareResetForSaleMessageType, AgentProtocol.StartResetForSaleMessageType
    };

    private readonly string _pipeName;
    private readonly ServiceCoordinator _coordinator;
    private readonly ILogger _logger;
    private readonly string _agentVersion;
    private readonly CancellationTokenSource _stopSource = new();
    private readonly ConcurrentDictionary<Task, bool> _connections = new();
    private Task? _acceptLoop;
    private bool _disposed;

    public NamedPipeServer(string pipeName, ServiceCoordinator coordinator, ILogger logger)
    {
        _pipeName = string.IsNullOrWhiteSpace(pipeName) ? throw new ArgumentException("The pipe name is empty.", nameof(pipeName)) : pipeName;
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _agentVersion = typeof(NamedPipeServer).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? string.Empty;
    }

    /// <summary>
    /// Creates the first pipe instance and returns; the connections are accepted in the background until <see cref="StopAsync"/>.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();

        var firstPipe = CreatePipe();
        _acceptLoop = Task.Run(() => AcceptConnectionsAsync(firstPipe, _stopSource.Token));
        _logger.LogInformation("Listening on pipe {PipeName}, agent version {AgentVersion}, protocol {ProtocolVersion}",
            _pipeName, _agentVersion, AgentProtocol.Version);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops accepting connections and ends the open ones.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_acceptLoop is null)
        {
            return;
        }

        _stopSource.Cancel();
        var pending = new List<Task>(_connections.Keys) { _acceptLoop };
        try
        {
            await Task.WhenAll(pending).WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Stopped waiting for {Count} client connections to end", _connections.Count);
        }
        _acceptLoop = null;
        _logger.LogInformation("Pipe {PipeName} closed", _pipeName);
    }

    /// <summary>
    /// A message-mode pipe instance owned by SYSTEM: SYSTEM and the administrators have full control, the
    /// authenticated users may connect, read and write.
    /// </summary>
    private NamedPipeServerStream CreatePipe()
    {
        var security = new PipeSecurity();
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        security.SetOwner(system);
        security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            _pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Message,
            PipeOptions.Asynchronous,
            BufferSize,
            BufferSize,
            security);
    }

    private async Task AcceptConnectionsAsync(NamedPipeServerStream pipe, CancellationToken stopToken)
    {
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(stopToken);
            }
            catch (OperationCanceledException)
            {
                pipe.Dispose();
                return;
            }
            catch (IOException ex)
            {
                // The client went away before it was served
                _logger.LogDebug(ex, "Connection on pipe {PipeName} dropped before it was served", _pipeName);
                pipe.Dispose();
                pipe = await CreatePipeWhenPossibleAsync(stopToken);
                if (pipe is null)
                {
                    return;
                }
                continue;
            }

            // A fresh instance waits while this one serves
            var connected = pipe;
            var served = Task.Run(() => ServeConnectionAsync(connected, stopToken));
            _connections.TryAdd(served, true);
            _ = served.ContinueWith(t => _connections.TryRemove(t, out _), TaskScheduler.Default);

            pipe = await CreatePipeWhenPossibleAsync(stopToken);
            if (pipe is null)
            {
                return;
            }
        }
    }

    private async Task<NamedPipeServerStream?> CreatePipeWhenPossibleAsync(CancellationToken stopToken)
    {
        while (!stopToken.IsCancellationRequested)
        {
            try
            {
                return CreatePipe();
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "No new instance of pipe {PipeName}, retrying", _pipeName);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), stopToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        return null;
    }

    private async Task ServeConnectionAsync(NamedPipeServerStream pipe, CancellationToken stopToken)
    {
        var sessionId = Guid.NewGuid().ToString("N");
        using (pipe)
        using (var connection = new AgentRequestConnection(stopToken))
        {
            ClientAccount? client = null;
            var writeLock = new object();
            void Send(AgentResponse response) => connection.TrySend(
                () =>
                {
                    var bytes = MessageProtocol.SerializeResponse(response);
                    lock (writeLock)
                    {
                        // One Write is one message of the message-mode pipe
                        pipe.Write(bytes, 0, bytes.Length);
                    }
                },
                ex => _logger.LogInformation("Session {SessionId}: the client is gone ({Message})", sessionId, ex.Message),
                ex => _logger.LogWarning(ex, "Session {SessionId}: response to {RequestId} not sent", sessionId, response.RequestId));

            while (pipe.IsConnected && !connection.IsBroken)
            {
                byte[] message;
                try
                {
                    message = await ReadMessageAsync(pipe, connection.Token);
                }
                catch (Exception ex) when (AgentRequestConnection.IsConnectionFailure(ex))
                {
                    break;
                }
                if (message.Length == 0)
                {
                    break;
                }

                // Windows lets a pipe server take on its client's identity only after it read from the pipe
                if (client is null)
                {
                    try
                    {
                        client = IdentifyClient(pipe);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Session {SessionId}: connection closed, the client's account could not be determined", sessionId);
                        break;
                    }
                    _logger.LogDebug("Session {SessionId}: {Account} connected, administrator: {IsAdministrator}",
                        sessionId, client.Name, client.IsAdministrator);
                }

                AgentRequest request;
                try
                {
                    request = MessageProtocol.DeserializeRequest(message);
                }
                catch (Exception ex) when (ex is Newtonsoft.Json.JsonException or InvalidOperationException or ArgumentException)
                {
                    _logger.LogWarning(ex, "Session {SessionId}: a message that is not a request, connection closed", sessionId);
                    break;
                }

                var response = await AnswerAsync(request, client, sessionId, connection, Send);
                Send(response);
            }
            _logger.LogDebug("Session {SessionId}: disconnected", sessionId);
        }
    }

    private async Task<AgentResponse> AnswerAsync(AgentRequest request, ClientAccount client, string sessionId,
        AgentRequestConnection connection, Action<AgentResponse> send)
    {
        var versionError = AgentProtocol.CheckRequestVersion(request, _agentVersion);
        if (versionError != null)
        {
            _logger.LogWarning("Request {RequestId} ({MessageType}) refused: protocol version {ClientVersion}, agent {AgentVersion}",
                request.RequestId, request.MessageType, request.ProtocolVersion, AgentProtocol.Version);
            return versionError;
        }

        if (request.MessageType == AgentProtocol.GetVersionMessageType)
        {
            return new AgentResponse
            {
                RequestId = request.RequestId,
                MessageType = "Complete",
                Success = true,
                Payload = AgentProtocol.CreateVersionPayload(_agentVersion)
            };
        }

        if (ErasingRequests.Contains(request.MessageType) && !client.IsAdministrator)
        {
            _logger.LogWarning("Request {RequestId} ({MessageType}) of {Account} refused: erasing through the service needs an administrator",
                request.RequestId, request.MessageType, client.Name);
            return new AgentResponse
            {
                RequestId = request.RequestId,
                MessageType = "Error",
                Success = false,
                ErrorMessage = "Erasing through the SafeErase Agent needs a program started as administrator."
            };
        }

        return await _coordinator.ProcessRequestAsync(
            request,
            progress => send(new AgentResponse
            {
                RequestId = request.RequestId,
                MessageType = AgentProtocol.ProgressMessageType,
                Success = true,
                Payload = new Dictionary<string, object> { [AgentProtocol.ProgressKey] = progress }
            }),
            connection.Token,
            sessionId,
            client,
            () => !connection.IsBroken);
    }

    /// <summary>
    /// Reads one pipe message; an empty array when the client closed the connection.
    /// </summary>
    private static async Task<byte[]> ReadMessageAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        using var message = new MemoryStream();
        var buffer = new byte[4096];
        do
        {
            int read = await pipe.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }
            message.Write(buffer, 0, read);
        }
        while (!pipe.IsMessageComplete);

        return message.ToArray();
    }

    /// <summary>
    /// The account of the client at the other end of the pipe; an administrator only with an elevated token.
    /// </summary>
    private static ClientAccount IdentifyClient(NamedPipeServerStream pipe)
    {
        WindowsIdentity? identity = null;
        pipe.RunAsClient(() => identity = WindowsIdentity.GetCurrent());
        using (identity)
        {
            return new ClientAccount(
                identity!.User?.Value,
                identity.Name,
                new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator));
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _stopSource.Cancel();
        _stopSource.Dispose();
        _disposed = true;
    }
}
