/*
 * Runs a Recycle Bin wipe or analysis as an agent operation on a thread-pool thread. Each engine
 * progress report is turned into a ProgressUpdate event. The cancellation token reaches the engine
 * only through the progress callback's return value. When a record session is supplied and the run
 * is not analysis-only, the callback is wrapped by the session before it is handed to the engine.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Records;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Agent.Operations
{
	/// <summary>
	/// Agent operation for processing the Recycle Bin.
	/// </summary>
	public class ProcessTrashOperation : BaseAgentOperation
	{
		/// <summary>
		/// Passed as the first argument to WipeTrash. It is never checked here.
		/// </summary>
		private readonly string _userSid;
		private readonly EraseMethod _method;
		/// <summary>
		/// Passed to the engine and also turns off record wrapping, so analysis runs are never
		/// observed by the record session.
		/// </summary>
		private readonly bool _analyzeOnly;
		/// <summary>
		/// Optional; used together with _recordTask only when analysis is off.
		/// </summary>
		private readonly ErasureRecordSession? _record;
		private readonly string? _recordTask;

		public ProcessTrashOperation(
			string requestId,
			string userSid,
			EraseMethod method,
			bool analyzeOnly,
			ErasureRecordSession? record = null,
			string? recordTask = null)
			: base(requestId, "ProcessTrash")
		{
			_userSid = userSid;
			_method = method;
			_analyzeOnly = analyzeOnly;
			_record = record;
			_recordTask = recordTask;
		}

		/// <summary>
		/// No field is examined, so validation always succeeds and bad input surfaces only during
		/// ExecuteAsync.
		/// </summary>
		public override bool Validate(out string? errorMessage)
		{
			errorMessage = null;
			return true; // Always valid
		}

		public override async Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken)
		{
			// Capture arguments for the worker lambda
			var userSid = _userSid;
			var method = _method;
			var analyzeOnly = _analyzeOnly;
			var record = _record;
			var recordTask = _recordTask;

			// The token passed to Task.Run only prevents the delegate from starting if
			// cancellation has already been requested. Once the delegate runs, cancellation works
			// through shouldCancel.
			return await Task.Run(() =>
			{
				// Shared between the token callback, which sets it, and the progress callback,
				// which reads it on each report.
				bool shouldCancel = false;
				try
				{
					// Register cancellation callback
					using var registration = cancellationToken.Register(() =>
					{
						shouldCancel = true;
					});

					ListCallback progress = data =>
					{
						OnProgressChanged(new ProgressUpdate
						{
							RequestId = RequestId,
							OperationType = OperationType,
							PercentComplete = data.Progress,
							PassCurrent = data.PassCurrent,
							PassTotal = data.PassTotal,
							BytesProcessed = data.TotalBytesErase,
							CurrentFile = data.ItemName,
							CurrentItem = data.ItemCurrent,
							TotalItems = data.ItemTotal,
							IsError = data.IsErrorOccurred,
							Win32Error = (int)data.Win32Error,
							IsItemDone = data.IsItemDone,
							Outcome = data.Outcome,
							ProcessStep = (int)data.ProcessStep,
							IsStepChange = data.IsStepChange
						});
						// Returning false tells the engine to stop once cancellation has been
						// requested. Returning true lets it continue.
						return !shouldCancel;
					};

					// The record session's callback replaces the plain one, so progress events
					// still flow only if that callback calls progress in turn.
					var callback = record != null && !analyzeOnly
						? record.ObserveList(recordTask, progress)
						: progress;

					bool result = SafeEraseEngine.WipeTrash(
						userSid,
						method,
						analyzeOnly,
						callback);

					// Checked after the engine returns, so a cancelled run reports cancellation
					// even if WipeTrash returned true.
					if (cancellationToken.IsCancellationRequested)
					{
						return OperationResult.Failed("Operation was cancelled.");
					}

					return result
						? OperationResult.Successful()
						: OperationResult.Failed("Failed to process trash");
				}
				catch (OperationCanceledException)
				{
					return OperationResult.Failed("Operation was cancelled.");
				}
				catch (Exception ex)
				{
					// Any other engine exception becomes a failed result carrying its message, so
					// callers see failures as results rather than as exceptions.
					return OperationResult.Failed(ex.Message);
				}
			}, cancellationToken);
		}
	}
}
