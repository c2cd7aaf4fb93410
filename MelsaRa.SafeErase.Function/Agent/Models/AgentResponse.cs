/*
 * Holds one answer from the agent: a success flag, an optional payload dictionary, and an error
 * message and code that stay null unless set.
 */
namespace MelsaRa.SafeErase.Function.Agent.Models;

public class AgentResponse
{
    public string RequestId { get; set; } = string.Empty;

    public string MessageType { get; set; } = "Response";

    public bool Success { get; set; }

    public Dictionary<string, object>? Payload { get; set; }

    public string? ErrorMessage { get; set; }

    public string? ErrorCode { get; set; }
}
