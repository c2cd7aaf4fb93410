/*
 * Runs an erase, or an analysis, of one partition as a cancellable agent operation, with the
 * partition given by a drive and a region number. The constructor only stores its arguments.
 * Validate rejects a real erase that has no confirmed partition identity, and ExecuteAsync does
 * not repeat that check. ExecuteAsync calls SafeEraseEngine.WipePartition directly when there is
 * no record session or when only analysis is asked. Otherwise it hands the session a delegate that
 * runs the same wipe with the session's observer. Progress data is converted and raised through
 * OnProgressChanged, and the callback returns false once cancellation is requested.
 */
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent.Converters;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Reporting.Records;

namespace MelsaRa.SafeErase.Agent.Operations;

/// <summary>
/// Wraps a task around SafeEraseEngine.WipePartition method.
/// </summary>
public class EraseRegionOperation : BaseAgentOperation
{
    private readonly uint _driveId;
    private readonly uint _regionNumber;
    private readonly EraseMethod _method;
    private readonly bool _analyzeOnly;
    /// <summary>
    /// Passed to every WipePartition call and to the record session.
    /// </summary>
    private readonly EraseTargetIdentity? _identity;
    private readonly ErasureRecordSession? _record;

    public EraseRegionOperation(string requestId, uint driveId, uint regionNumber, EraseMethod method, bool analyzeOnly,
        EraseTargetIdentity? identity = null, ErasureRecordSession? record = null)
        : base(requestId, "EraseRegion")
    {
        _driveId = driveId;
        _regionNumber = regionNumber;
        _method = method;
        _analyzeOnly = analyzeOnly;
        _identity = identity;
        _record = record;
    }

    public override bool Validate(out string? errorMessage)
    {
        // An analysis-only run passes without an identity. A real erase fails when the identity is
        // null, because the lifted comparison `!= true` treats null like false.
        if (!_analyzeOnly && _identity?.HasPartition != true)
        {
            errorMessage = "EraseRegion needs the identity of the confirmed partition.";
            return false;
        }

        errorMessage = null;
        return true;
    }

    public override async Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            try
            {
                // Real regions are erased through the erasure record. Analysis-only mode and no record keep the direct path.
                var success = _record is null || _analyzeOnly
                    ? SafeEraseEngine.WipePartition(_driveId, _regionNumber, _method, _analyzeOnly,
                        data => { OnProgressChanged(ProgressUpdateConverter.FromDiskEraseCallbackData(RequestId, OperationType, data)); return !cancellationToken.IsCancellationRequested; },
                        cancellationToken, _identity)
                    : _record.EraseDiskOrPartition(RecordTargetKind.Partition, (int)_driveId, (int)_regionNumber, _method, _identity,
                        data => { OnProgressChanged(ProgressUpdateConverter.FromDiskEraseCallbackData(RequestId, OperationType, data)); return !cancellationToken.IsCancellationRequested; },
                        observe => SafeEraseEngine.WipePartition(_driveId, _regionNumber, _method, _analyzeOnly, observe, cancellationToken, _identity),
                        cancellationToken);

                // This is checked after the wipe returns, so a cancelled run reports failure even
                // when the wipe itself returned true.
                if (cancellationToken.IsCancellationRequested)
                    return OperationResult.Failed("Operation was cancelled.");

                return success
                    ? OperationResult.Successful()
                    : OperationResult.Failed("Failed to erase region");
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown inside the wipe gets the same message as the check after the
                // run.
                return OperationResult.Failed("Operation was cancelled.");
            }
            catch (Exception ex)
            {
                // Any other error becomes a failed result that keeps only the exception message.
                return OperationResult.Failed(ex.Message);
            }
        }, cancellationToken);
    }
}
