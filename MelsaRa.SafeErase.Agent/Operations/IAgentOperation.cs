using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Agent.Operations;

/// <summary>
/// An operation the agent queues for a client request: checked with <see cref="Validate"/>, then run on the operation queue.
/// </summary>
public interface IAgentOperation
{
    string RequestId { get; }

    string OperationType { get; }

    event Action<ProgressUpdate> ProgressChanged;

    bool Validate(out string? errorMessage);

    Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken);
}
