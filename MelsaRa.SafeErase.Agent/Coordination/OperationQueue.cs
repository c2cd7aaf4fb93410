/*
 * Runs disk erasure operations on a fixed pool of background workers that all read from one shared
 * unbounded channel. EnqueueAsync wraps each operation with a TaskCompletionSource, writes it to
 * the channel and awaits that source. A worker reads the item, takes a semaphore slot and checks
 * the caller's token and connection callback. It then runs the operation inside the
 * ErasePolicy.ForClient and EraseActivity.Begin scopes and hands back the outcome through the
 * source, so failures inside workers reach the caller as unsuccessful OperationResult values.
 * Dispose cancels the workers, completes the channel, waits up to ten seconds and then fails
 * whatever is still queued.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MelsaRa.SafeErase.Agent.Operations;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Agent.Coordination;

/// <summary>
/// Thread-safe operation queue for managing disk erasure operations
/// Allows multiple operations to be queued and processed with proper coordination
/// </summary>
public class OperationQueue : IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Used both as the number of worker tasks started and as the semaphore's capacity.
    /// </summary>
    private readonly int _maxConcurrentOperations;
    private readonly Channel<QueuedOperation> _operationChannel;
    private readonly List<Task> _workerTasks;
    private readonly CancellationTokenSource _cancellationSource;
    /// <summary>
    /// Each worker takes one slot before executing an item and returns it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _concurrencySemaphore;
    /// <summary>
    /// Set only at the very end of Dispose; checked by EnqueueAsync and by Dispose itself.
    /// </summary>
    private bool _disposed;

    public OperationQueue(ILogger logger, int maxConcurrentOperations = 4)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        
        // Rejected before any channel, semaphore or worker exists, since zero would start no
        // workers and leave every enqueued call waiting.
        if (maxConcurrentOperations <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxConcurrentOperations), "Must be greater than 0");
        }

        _maxConcurrentOperations = maxConcurrentOperations;
        
        // Create unbounded channel for operation queue
        _operationChannel = Channel.CreateUnbounded<QueuedOperation>(
            new UnboundedChannelOptions
            {
                SingleReader = false,
                SingleWriter = false
            }
        );

        // Semaphore to limit concurrent operations
        _concurrencySemaphore = new SemaphoreSlim(_maxConcurrentOperations, _maxConcurrentOperations);
        _cancellationSource = new CancellationTokenSource();
        _workerTasks = new List<Task>();

        // Start worker tasks
        for (int i = 0; i < _maxConcurrentOperations; i++)
        {
            // Every worker observes the same token, which only Dispose cancels; with the default
            // of 4, four workers start here.
            var workerTask = Task.Run(() => ProcessOperationsAsync(_cancellationSource.Token));
            _workerTasks.Add(workerTask);
        }

        _logger.LogInformation("OperationQueue initialized with {MaxConcurrentOperations} worker threads", 
            _maxConcurrentOperations);
    }

    /// <summary>
    /// Enqueue an operation and get its result asynchronously
    /// </summary>
    /// <param name="clientSid">Caller's user SID whose erase policy applies to the operation
    /// (null = no client-specific policy)</param>
    public async Task<OperationResult> EnqueueAsync(IAgentOperation operation,
        CancellationToken cancellationToken = default,
        Func<bool>? isClientConnected = null, string? clientSid = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, nameof(OperationQueue));
        ArgumentNullException.ThrowIfNull(operation);

        // Created with default options, so continuations of the awaiting caller may run inline on
        // the worker thread when it sets the result.
        var taskCompletionSource = new TaskCompletionSource<OperationResult>();
        var queuedOperation = new QueuedOperation(operation, taskCompletionSource,
            cancellationToken, isClientConnected, clientSid);

        _logger.LogDebug("Enqueueing operation of type {OperationType}", operation.GetType().Name);

        // Add to queue
        await _operationChannel.Writer.WriteAsync(queuedOperation, cancellationToken);

        // Wait for result
        return await taskCompletionSource.Task;
    }

    /// <summary>
    /// Worker task that processes queued operations
    /// </summary>
    private async Task ProcessOperationsAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Worker thread started");

        try
        {
            // The loop ends normally once the channel is completed and drained, or throws when the
            // shared worker token is cancelled.
            await foreach (var queuedOperation in _operationChannel.Reader.ReadAllAsync(cancellationToken))
            {
                // Wait for permission to execute (limits concurrency)
                try
                {
                    // If Dispose cancels during this wait, the item has already been taken from
                    // the channel, so it is failed here before rethrowing; otherwise its caller
                    // would wait forever.
                    await _concurrencySemaphore.WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    queuedOperation.TaskCompletionSource.TrySetResult(
                        new OperationResult { Success = false, ErrorMessage = "Operation was cancelled" });
                    // Rethrowing leaves the loop and reaches the outer handler, which ends this
                    // worker.
                    throw;
                }

                try
                {
                    // Execute the operation
                    await ExecuteOperationAsync(queuedOperation, cancellationToken);
                }
                finally
                {
                    // Returned even if execution throws, so slots are never leaked.
                    _concurrencySemaphore.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Worker thread shutting down");
        }
        catch (Exception ex)
        {
            // Any other exception also ends this worker for good, while the other workers keep
            // reading.
            _logger.LogError(ex, "Worker thread encountered an error");
        }
    }

    /// <summary>
    /// Execute a single operation, passing its result back through the task completion source
    /// </summary>
    private async Task ExecuteOperationAsync(QueuedOperation queuedOperation, CancellationToken workerToken)
    {
        var operation = queuedOperation.Operation;
        var tcs = queuedOperation.TaskCompletionSource;
        var cancellationToken = queuedOperation.CancellationToken;

        try
        {
            // When no callback was given, the null-conditional call yields null, which is not
            // equal to false, so the client is treated as connected.
            if (cancellationToken.IsCancellationRequested ||
                queuedOperation.IsClientConnected?.Invoke() == false)
            {
                _logger.LogWarning(
                    "Not starting operation {OperationType}: its client is gone or it was cancelled while queued",
                    operation.GetType().Name);
                tcs.SetResult(new OperationResult { Success = false, ErrorMessage = "Operation was cancelled" });
                return;
            }

            _logger.LogInformation("Executing operation of type {OperationType}", operation.GetType().Name);

            // Link the worker shutdown token with the caller's cancellation token
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(workerToken, cancellationToken);
            using (ErasePolicy.ForClient(queuedOperation.ClientSid))
            using (EraseActivity.Begin())
            {
                // The result is set while both scopes are still open; they are disposed only after
                // SetResult returns.
                var result = await operation.ExecuteAsync(linkedCts.Token);

                _logger.LogInformation("Operation completed successfully: {OperationType}",
                    operation.GetType().Name);
                tcs.SetResult(result);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Operation cancelled: {OperationType}", operation.GetType().Name);
            // Covers cancellation from either linked token as well as any
            // OperationCanceledException the operation raises itself.
            tcs.SetResult(new OperationResult { Success = false, ErrorMessage = "Operation was cancelled" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Operation failed: {OperationType}", operation.GetType().Name);
            // Only the exception message is passed to the caller; the full exception goes to the
            // log.
            tcs.SetResult(new OperationResult { Success = false, ErrorMessage = ex.Message });
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _logger.LogInformation("Disposing OperationQueue");

        // Cancel all worker tasks
        _cancellationSource.Cancel();

        // Complete the channel to stop accepting new operations
        _operationChannel.Writer.Complete();

        // Wait for all worker tasks to complete (with timeout)
        try
        {
            // A timeout makes WaitAll return false without throwing, and disposal simply
            // continues.
            Task.WaitAll(_workerTasks.ToArray(), TimeSpan.FromSeconds(10));
        }
        catch (AggregateException ex)
        {
            _logger.LogWarning(ex, "Some worker tasks did not complete cleanly");
        }

        // Complete any operations still waiting in the queue
        while (_operationChannel.Reader.TryRead(out var pending))
        {
            pending.TaskCompletionSource.TrySetResult(
                new OperationResult { Success = false, ErrorMessage = "Operation was cancelled" });
        }

        _cancellationSource.Dispose();
        _concurrencySemaphore.Dispose();

        // An EnqueueAsync racing with disposal before this line sees the completed writer and
        // throws from WriteAsync.
        _disposed = true;

        _logger.LogInformation("OperationQueue disposed");
    }

    /// <summary>
    /// Internal representation of a queued operation with its result source
    /// </summary>
    private class QueuedOperation
    {
        /// <summary>
        /// Immutable bundle carrying everything a worker needs to run one item and report its
        /// result to the original caller.
        /// </summary>
        public QueuedOperation(IAgentOperation operation, TaskCompletionSource<OperationResult> taskCompletionSource,
            CancellationToken cancellationToken, Func<bool>? isClientConnected, string? clientSid)
        {
            // Left as given, because null means no connection check.
            IsClientConnected = isClientConnected;
            Operation = operation ?? throw new ArgumentNullException(nameof(operation));

            TaskCompletionSource = taskCompletionSource ??
                                   throw new ArgumentNullException(nameof(taskCompletionSource));

            CancellationToken = cancellationToken;
            // Left as given, because null means no client-specific policy.
            ClientSid = clientSid;
        }

        public Func<bool>? IsClientConnected { get; }
        public IAgentOperation Operation { get; }
        public TaskCompletionSource<OperationResult> TaskCompletionSource { get; }
        public CancellationToken CancellationToken { get; }
        public string? ClientSid { get; }
    }
}
