using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.SafeErase.Function.Agent.Models;
using Newtonsoft.Json.Linq;

namespace MelsaRa.SafeErase.Function.Agent.Communication
{
    /// <summary>
    /// One connection to the agent service's named pipe: sends a request and reads its progress messages and its response.
    /// </summary>
    public sealed class SafeEraseAgentClient : IDisposable
    {
        public const int ProtocolVersion = AgentProtocol.Version;

        /// <summary>
        /// A request whose agent sends nothing for this long is given up (unless it was sent without inactivity timeout).
        /// </summary>
        private static readonly TimeSpan InactivityTimeout = TimeSpan.FromMinutes(2);

        private readonly string _serverName;
        private readonly SemaphoreSlim _requestLock = new SemaphoreSlim(1, 1);
        private IAgentMessageTransport? _transport;

        /// <param name="serverName">"." for this computer.</param>
        public SafeEraseAgentClient(string serverName)
        {
            _serverName = serverName;
        }

        public bool IsConnected => _transport?.IsConnected == true;

        public event EventHandler<ProgressEventArgs>? ProgressChanged;

        /// <summary>
        /// Connects to the agent's pipe and accepts it only when it is owned by the system or the administrators.
        /// </summary>
        public async Task ConnectAsync(int timeoutMs, CancellationToken cancellationToken = default)
        {
            var pipe = new NamedPipeClientStream(_serverName, AgentProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(timeoutMs, cancellationToken).ConfigureAwait(false);
                pipe.ReadMode = PipeTransmissionMode.Message;
                if (!AgentPipeOwner.IsTrusted(AgentPipeOwner.OwnerOf(pipe)))
                {
                    throw new UnauthorizedAccessException($"The pipe {AgentProtocol.PipeName} is not owned by the SafeErase Agent service.");
                }
            }
            catch
            {
                pipe.Dispose();
                throw;
            }

            (_transport as IDisposable)?.Dispose();
            _transport = new PipeMessageTransport(pipe);
        }

        /// <summary>
        /// Sends one request and returns its response; the progress messages before it raise <see cref="ProgressChanged"/>.
        /// </summary>
        public async Task<AgentResponse> SendRequestAsync(
            string messageType,
            Dictionary<string, object>? payload,
            CancellationToken cancellationToken,
            string? requestId = null,
            bool inactivityTimeout = true)
        {
            var transport = _transport ?? throw new InvalidOperationException("Not connected to the SafeErase Agent.");
            await _requestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var request = new AgentRequest
                {
                    RequestId = requestId ?? Guid.NewGuid().ToString(),
                    MessageType = messageType,
                    Payload = payload,
                    Timestamp = DateTime.UtcNow,
                    ProtocolVersion = ProtocolVersion
                };
                await transport.WriteMessageAsync(MessageProtocol.SerializeRequest(request), cancellationToken).ConfigureAwait(false);

                while (true)
                {
                    byte[] message = await ReadAsync(transport, inactivityTimeout, cancellationToken).ConfigureAwait(false);
                    if (message.Length == 0)
                    {
                        throw new IOException($"The SafeErase Agent closed the connection during {messageType}.");
                    }

                    var response = MessageProtocol.DeserializeResponse(message);
                    if (response.MessageType != AgentProtocol.ProgressMessageType)
                    {
                        return response;
                    }

                    if (response.Payload != null && response.Payload.TryGetValue(AgentProtocol.ProgressKey, out var progress) && progress != null)
                    {
                        var update = progress is JToken token ? token.ToObject<ProgressUpdate>() : progress as ProgressUpdate;
                        if (update != null)
                        {
                            ProgressChanged?.Invoke(this, new ProgressEventArgs(update));
                        }
                    }
                }
            }
            finally
            {
                _requestLock.Release();
            }
        }

        private static async Task<byte[]> ReadAsync(IAgentMessageTransport transport, bool inactivityTimeout, CancellationToken cancellationToken)
        {
            if (!inactivityTimeout)
            {
                return await transport.ReadMessageAsync(cancellationToken).ConfigureAwait(false);
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(InactivityTimeout);
            try
            {
                return await transport.ReadMessageAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException($"The SafeErase Agent sent nothing for {InactivityTimeout.TotalSeconds} seconds.");
            }
        }

        public void Dispose()
        {
            (_transport as IDisposable)?.Dispose();
            _transport = null;
            _requestLock.Dispose();
        }
    }
}
