/*
 * Wraps a connected named pipe so agent messages move as whole byte arrays. Writes send and flush
 * one message, and reads gather chunks until the pipe reports the message complete.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaRa.SafeErase.Function.Agent.Communication
{
    /// <summary>
    /// A <see cref="IAgentMessageTransport"/> over an already-connected <see cref="NamedPipeClientStream"/>.
    /// Preserves message-mode framing semantics.
    /// </summary>
    internal sealed class PipeMessageTransport : IAgentMessageTransport, IDisposable
    {
        private readonly NamedPipeClientStream _pipe;

        public PipeMessageTransport(NamedPipeClientStream pipe)
        {
            _pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
        }

        public bool IsConnected => _pipe.IsConnected;

        public async Task WriteMessageAsync(byte[] message, CancellationToken cancellationToken)
        {
            await _pipe.WriteAsync(message, cancellationToken).ConfigureAwait(false);
            await _pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<byte[]> ReadMessageAsync(CancellationToken cancellationToken)
        {
            using var ms = new MemoryStream();
            byte[] buffer = new byte[4096];
            // One read returns at most 4096 bytes, so a 10000-byte message takes three reads
            // (4096, 4096, 1808) before IsMessageComplete is true.
            do
            {
                int bytes = await _pipe.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                // A zero-byte read ends the loop and returns what was gathered so far, which may
                // be empty.
                if (bytes == 0) break; // EOF
                ms.Write(buffer, 0, bytes);
            }
            while (!_pipe.IsMessageComplete);

            return ms.ToArray();
        }

        /// <summary>
        /// Disposing the transport also disposes the pipe given to the constructor.
        /// </summary>
        public void Dispose() => _pipe.Dispose();
    }
}
