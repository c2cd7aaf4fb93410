using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Agent.Models;

public class AgentRequest
{
    /// <summary>
    /// RequestId, MessageType and Timestamp start non-null, and Timestamp holds the construction
    /// time in UTC unless it is overwritten.
    /// </summary>
    public string RequestId { get; set; } = string.Empty;

    public string MessageType { get; set; } = string.Empty;

    public Dictionary<string, object>? Payload { get; set; }

    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Protocol version stamped by the client. 0 means the client predates version checking.
    /// </summary>
    public int ProtocolVersion { get; set; }
}
