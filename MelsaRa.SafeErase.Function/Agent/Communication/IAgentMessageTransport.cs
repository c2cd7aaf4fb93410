using System.Threading;
using System.Threading.Tasks;

namespace MelsaRa.SafeErase.Function.Agent.Communication
{
    /// <summary>
    /// Carries whole messages to and from the agent: one written array is one message, one read returns one message
    /// (an empty array when the other end closed the connection).
    /// </summary>
    public interface IAgentMessageTransport
    {
        bool IsConnected { get; }

        Task WriteMessageAsync(byte[] message, CancellationToken cancellationToken);

        Task<byte[]> ReadMessageAsync(CancellationToken cancellationToken);
    }
}
