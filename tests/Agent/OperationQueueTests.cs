using MelsaRa.SafeErase.Agent.Coordination;
using MelsaRa.SafeErase.Agent.Operations;
using MelsaRa.SafeErase.Function.Agent.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelsaRa.SafeErase.Tests.Agent;

public class OperationQueueTests
{
    [Fact]
    public async Task CancelledRequest_OrOneWhoseClientIsGone_NeverRuns()
    {
        using var queue = new OperationQueue(NullLogger.Instance, maxConcurrentOperations: 1);
        var cancelled = new CountingOperation();
        var abandoned = new CountingOperation();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => queue.EnqueueAsync(cancelled, new CancellationToken(canceled: true)));
        var result = await queue.EnqueueAsync(abandoned, isClientConnected: () => false);

        Assert.Equal((false, "Operation was cancelled"), (result.Success, result.ErrorMessage));
        Assert.Equal((0, 0), (cancelled.Runs, abandoned.Runs));
    }

    private sealed class CountingOperation : IAgentOperation
    {
        public int Runs;

        public string RequestId { get; } = Guid.NewGuid().ToString();

        public string OperationType => "RunList";

        public event Action<ProgressUpdate>? ProgressChanged { add { } remove { } }

        public bool Validate(out string? errorMessage)
        {
            errorMessage = null;
            return true;
        }

        public Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Runs);
            return Task.FromResult(OperationResult.Successful());
        }
    }
}
