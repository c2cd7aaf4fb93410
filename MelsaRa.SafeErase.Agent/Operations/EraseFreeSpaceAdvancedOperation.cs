/*
 * Wipes or analyses the free space, cluster tips and file-system records of one partition,
 * reporting progress and honouring cancellation. The token is mirrored into a local flag, and the
 * progress callback returns that flag inverted. A single parameter object carries all options and
 * the callback. When a record session is present and the run is not analyze-only, the session gets
 * the callback and a wipe lambda. That lambda puts the session's observer into the parameter
 * object before calling the engine. Otherwise the engine is called directly with the parameter
 * object.
 */
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent.Converters;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Reporting.Records;

namespace MelsaRa.SafeErase.Agent.Operations {
	/// <summary>
	/// Operation to erase free space on a volume with progress reporting and cancellation support
	/// </summary>
	public class EraseFreeSpaceAdvancedOperation : BaseAgentOperation {
		private readonly uint _diskId;
		private readonly uint _regionNumber;
		private readonly bool _analyzeOnly;
		private readonly bool _doClusterTips;
		private readonly bool _doFsRecords;
		private readonly bool _doFreeSpace;
		private readonly EraseMethod _method;
		// Null for unmanaged volumes
		private readonly ErasureRecordSession _record;
		// Identity is required for an executing erase of a partition
		private readonly EraseTargetIdentity _identity;

		public EraseFreeSpaceAdvancedOperation(string requestId, uint diskId, uint regionNumber,
				bool analyzeOnly, bool doClusterTips, bool doFsRecords, bool doFreeSpace,
				EraseMethod method,
				ErasureRecordSession record = null,
				EraseTargetIdentity identity = null)
			: base(requestId, "EraseFreespace") {
			_diskId = diskId;
			_regionNumber = regionNumber;
			_analyzeOnly = analyzeOnly;
			_doClusterTips = doClusterTips;
			_doFsRecords = doFsRecords;
			_doFreeSpace = doFreeSpace;
			_method = method;
			_record = record;
			_identity = identity;
		}

		public override bool Validate(out string errorMessage) {
			// Unless the run is analyze-only, the identity must exist and must carry a partition,
			// so an identity without a partition is rejected.
			errorMessage = _analyzeOnly || (_identity != null && _identity.HasPartition)
				? null
				: "EraseFreespace needs the identity of the confirmed partition.";
			return errorMessage == null;
		}

		public override async Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken) {
			// Task.Run gets the token too. If the token is already cancelled, the body never runs
			// and the await throws rather than returning a failed result.
			return await Task.Run(() => {
				// Only the token registration below sets this flag, and only the callback reads
				// it. It stays false if the token never fires.
				bool shouldCancel = false;

				try {
					FreeSpaceCallback callback = delegate(FreeSpaceWipingCallbackData data) {
						// Convert to protocol message and forward
						OnProgressChanged(ProgressUpdateConverter.FromFreeSpaceWipingCallbackData(
							RequestId, OperationType, data));
						// The callback returns false once cancellation has been requested. The
						// token reaches the wipe only through this return value.
						return !shouldCancel;
					};

					using CancellationTokenRegistration _ = cancellationToken.Register(() => shouldCancel = true);

					EraseFreeSpaceParam param = new EraseFreeSpaceParam
					{
						DriveId = _diskId,
						RegionNumber = _regionNumber,
						Method = _method,
						AnalyzeOnly = _analyzeOnly,
						DoClusterTips = _doClusterTips,
						DoFsRecords = _doFsRecords,
						DoFreeSpace = _doFreeSpace,
						Callback = callback,
						Identity = _identity
					};

					bool success = _record == null || _analyzeOnly
						? SafeEraseEngine.WipeFreeSpaceAdvanced(param)
						: _record.EraseFreeSpace(
							(int)_diskId, (int)_regionNumber, _method, callback,
							observe => {
								// The shared param instance is mutated here, so the session's
								// observer replaces the direct callback for this run.
								param.Callback = observe;
								return SafeEraseEngine.WipeFreeSpaceAdvanced(param);
							},
							cancellationToken);

					// Checked before success, so a cancelled run that still returned true is
					// reported as cancelled.
					if (cancellationToken.IsCancellationRequested) {
						return OperationResult.Failed("Operation was cancelled.");
					}

					return success
						? OperationResult.Successful()
						: OperationResult.Failed("Failed to erase free space");
				} catch (OperationCanceledException) {
					return OperationResult.Failed("Operation was cancelled.");
				} catch (Exception ex) {
					return OperationResult.Failed(ex.Message);
				}
			}, cancellationToken);
		}
	}
}
