/*
 * Moves a list of paths to a target directory through SafeEraseEngine.MoveFilesSecurely on a
 * thread-pool thread. Progress callbacks become ProgressUpdate events, and the engine's boolean
 * result or an exception becomes an OperationResult. Cancellation reaches the move only through
 * the callback: a token registration sets a flag, and each later callback returns false. With a
 * record session, the callback is built by ObserveMove using the record task.
 */
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Core;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Reporting.Records;

namespace MelsaRa.SafeErase.Agent.Operations;

/// <summary>
/// Wraps a task around SafeEraseEngine.MoveFilesSecurely, which moves the selected files to the target directory.
/// </summary>
public class MoveFilesOperation : BaseAgentOperation
{
    /// <summary>
    /// The list is kept by reference and copied to an array only when the move starts.
    /// </summary>
    private readonly List<string> _paths;
    private readonly string _target;
    private readonly EraseMethod _method;
    /// <summary>
    /// Whether this is null decides which callback is built at execution time.
    /// </summary>
    private readonly ErasureRecordSession? _record;
    private readonly string? _recordTask;

    public MoveFilesOperation(string requestId, List<string> paths, string target, EraseMethod method,
        ErasureRecordSession? record = null, string? recordTask = null) : base(requestId, "MoveFiles")
    {
        // Null arguments throw at construction; an empty list or blank target is accepted here and
        // rejected by Validate.
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _method = method;
        _record = record;
        _recordTask = recordTask;
    }

    public override bool Validate(out string? errorMessage)
    {
        // An empty path list, such as [], fails validation.
        if (_paths.Count == 0)
        {
            errorMessage = "MoveFiles requires at least one path.";
            return false;
        }

        // A target that is only whitespace, such as "  ", fails validation the same way as an
        // empty one.
        if (string.IsNullOrWhiteSpace(_target))
        {
            errorMessage = "MoveFiles requires a target directory.";
            return false;
        }

        errorMessage = null;
        return true;
    }

    public override async Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken)
    {
        // When the token is already cancelled before the delegate starts, Task.Run does not run
        // it, and the await throws instead of returning a result.
        return await Task.Run(() =>
        {
            // This flag is written by the token registration and read by whichever callback runs,
            // linking cancellation to the engine's callback.
            bool shouldCancel = false;

            try
            {
                // Register for cancellation
                using var registration = cancellationToken.Register(() => shouldCancel = true);

                // Without a record session the callback is a plain lambda; with one, ObserveMove
                // builds it around a lambda with the same mapping.
                var moveCallback = _record is null
                    ? new MoveCallback(data =>
                    {
                        // Emit progress event with actual Function progress data
                        var progress = new ProgressUpdate
                        {
                            RequestId = RequestId,
                            OperationType = OperationType,
                            PercentComplete = data.Progress,
                            PassCurrent = data.PassCurrent,
                            PassTotal = data.PassTotal,
                            BytesProcessed = data.TotalBytesErase,
                            CurrentFile = data.ItemDoneName,
                            CurrentItem = data.ItemCurrent,
                            TotalItems = data.ItemTotal
                        };
                        // Raised on the worker thread that runs the move.
                        OnProgressChanged(progress);

                        // Returns false once cancellation has been requested, and true until then.
                        return !shouldCancel;
                    })
                    : _record.ObserveMove(_recordTask, data =>
                    {
                        // Same field mapping as the lambda used when there is no record session.
                        OnProgressChanged(new ProgressUpdate
                        {
                            RequestId = RequestId,
                            OperationType = OperationType,
                            PercentComplete = data.Progress,
                            PassCurrent = data.PassCurrent,
                            PassTotal = data.PassTotal,
                            BytesProcessed = data.TotalBytesErase,
                            CurrentFile = data.ItemDoneName,
                            CurrentItem = data.ItemCurrent,
                            TotalItems = data.ItemTotal
                        });

                        return !shouldCancel;
                    });
                // ToArray gives the engine a snapshot of the list taken at this moment.
                var success = SafeEraseEngine.MoveFilesSecurely(_paths.ToArray(), _target, _method, moveCallback);

                // This check runs even when the move reported success, so a cancelled run is
                // always reported as failed.
                if (cancellationToken.IsCancellationRequested)
                    return OperationResult.Failed("Operation was cancelled.");

                return success
                    ? OperationResult.Successful()
                    : OperationResult.Failed("Failed to move files");
            }
            catch (OperationCanceledException)
            {
                // Cancellation that surfaces as an exception gets the same message as the token
                // check above.
                return OperationResult.Failed("Operation was cancelled.");
            }
            catch (Exception ex)
            {
                // Any other exception is reduced to its message; the stack trace is not kept in
                // the result.
                return OperationResult.Failed(ex.Message);
            }
        }, cancellationToken);
    }
}
