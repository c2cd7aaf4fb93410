using System.Text;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Models;
using Microsoft.Extensions.Logging;

namespace MelsaRa.SafeErase.Tests.Agent;

/// <summary>Requests as the agent reads them off the pipe, and a logger that keeps what it is told.</summary>
internal static class AgentRequests
{
    public static AgentRequest FromWire(string messageType, string payloadJson) =>
        MessageProtocol.DeserializeRequest(Encoding.UTF8.GetBytes(
            $$"""{"RequestId":"{{Guid.NewGuid()}}","MessageType":"{{messageType}}","Payload":{{payloadJson}},"ProtocolVersion":{{AgentProtocol.Version}}}"""));
}

internal sealed class RecordingLogger : ILogger
{
    private readonly List<string> _messages = new();

    public IReadOnlyList<string> Messages
    {
        get { lock (_messages) return _messages.ToList(); }
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        lock (_messages) _messages.Add(formatter(state, exception));
    }
}
