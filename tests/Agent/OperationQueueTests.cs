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

    [Fact]
    public async Task StoppingTheQueue_AnswersTheRequestsStillWaiting()
    {
        using var gate = new ManualResetEventSlim();
        var busy = new TaskCompletionSource();
        var queue = new OperationQueue(NullLogger.Instance, maxConcurrentOperations: 1);
        // The only worker is held in the first request's client check while the second one waits behind it.
        var first = queue.EnqueueAsync(new CountingOperation(), isClientConnected: () => { busy.SetResult(); gate.Wait(); return false; });
        await busy.Task;
        var waiting = queue.EnqueueAsync(new CountingOperation());

        _ = Task.Delay(1000).ContinueWith(_ => gate.Set());
        queue.Dispose();

        var results = await Task.WhenAll(first, waiting).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.All(results, result => Assert.Equal((false, "Operation was cancelled"), (result.Success, result.ErrorMessage)));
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
