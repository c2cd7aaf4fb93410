/*
 * Erases or only analyses one physical disk on a thread-pool thread, and turns engine progress
 * into protocol progress updates. Validate has to pass before an executing erase, because such an
 * erase needs a confirmed identity. When a record session is present and the run is not
 * analyze-only, the session gets ObserveCallback and a wipe lambda. That lambda calls WipeDisk
 * with whatever observer the session hands it. Otherwise WipeDisk is called directly with
 * ObserveCallback.
 */
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent.Converters;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Reporting.Records;

namespace MelsaRa.SafeErase.Agent.Operations {
	/// <summary>
	/// Operation to erase a disk with progress reporting
	/// </summary>
	public class EraseDiskOperation : BaseAgentOperation {
		private readonly uint _driveId;
		private readonly EraseMethod _method;
		private readonly bool _analyzeOnly;
		// Identity is required for an executing erase
		private readonly EraseTargetIdentity _identity;
		// Null for unmanaged disks and volumes
		private readonly ErasureRecordSession _record;
		private readonly bool _formatAfterErase;

		public EraseDiskOperation(string requestId, uint driveId, EraseMethod method, bool analyzeOnly,
				EraseTargetIdentity identity = null, ErasureRecordSession record = null,
				bool formatAfterErase = false)
			: base(requestId, "EraseDisk") {
			_driveId = driveId;
			_method = method;
			_analyzeOnly = analyzeOnly;
			_identity = identity;
			_record = record;
			_formatAfterErase = formatAfterErase;
		}

		public override bool Validate(out string errorMessage) {
			// Analyze-only runs need no identity, and any other run fails without one. The message
			// being null doubles as the validation result.
			errorMessage = _analyzeOnly || _identity != null
				? null
				: "EraseDisk needs the identity of the confirmed disk.";
			return errorMessage == null;
		}

		public override async Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken) {
			// Task.Run also gets the token. If the token is already cancelled, the body never runs
			// and the await throws instead of returning a failed result.
			return await Task.Run(() => {
				try {
					bool success = _record == null || _analyzeOnly
						? SafeEraseEngine.WipeDisk(_driveId, _method, _analyzeOnly, ObserveCallback, cancellationToken, _identity, _formatAfterErase)
						: _record.EraseDiskOrPartition(
							RecordTargetKind.PhysicalDisk, (int)_driveId, -1, _method, _identity, ObserveCallback,
							observe => SafeEraseEngine.WipeDisk(_driveId, _method, _analyzeOnly, observe, cancellationToken, _identity, _formatAfterErase),
							cancellationToken);
					// Cancellation is checked before success, so a wipe that returned true after
					// the token fired is still reported as cancelled.
					return cancellationToken.IsCancellationRequested
						? OperationResult.Failed("Operation was cancelled.")
						: success
							? OperationResult.Successful()
							: OperationResult.Failed("Failed to erase disk");
				} catch (OperationCanceledException) {
					return OperationResult.Failed("Operation was cancelled.");
				} catch (Exception ex) {
					return OperationResult.Failed(ex.Message);
				}

				// Local function that captures the token. Each engine report becomes a progress
				// event, and it returns false once cancellation has been requested.
				bool ObserveCallback(DiskEraseCallbackData data) {
					OnProgressChanged(ProgressUpdateConverter.FromDiskEraseCallbackData(
						RequestId, OperationType, data));
					return !cancellationToken.IsCancellationRequested;
				}
			}, cancellationToken);
		}
	}
}
