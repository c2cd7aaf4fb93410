/*
 * Erases or analyses a list of paths as an agent operation, running the synchronous WipeList call
 * on a thread-pool thread. Validate must reject an empty list before ExecuteAsync is worth
 * calling. Progress reports become ProgressUpdate events that include any link target, and
 * cancellation is passed to the engine by having the progress callback return false. A record
 * session, when given, observes only real erase runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Records;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Agent.Operations
{
	/// <summary>
	/// Agent operation for erasing a list of paths.
	/// </summary>
	public class RunListOperation : BaseAgentOperation
	{
		/// <summary>
		/// Never null, because the constructor throws ArgumentNullException. It may still be empty
		/// until Validate is called.
		/// </summary>
		private readonly List<string> _paths;
		private readonly EraseMethod _method;
		private readonly bool _analyzeOnly;
		/// <summary>
		/// Passed as the last WipeList argument. Link targets the engine reports appear in
		/// ProgressUpdate.LinkTarget.
		/// </summary>
		private readonly bool _followLinks;
		/// <summary>
		/// Optional. The callback is wrapped only when this is set and _analyzeOnly is false.
		/// </summary>
		private readonly ErasureRecordSession? _record;
		private readonly string? _recordTask;

		public RunListOperation(
			string requestId,
			List<string> paths,
			EraseMethod method,
			bool analyzeOnly,
			bool followLinks = false,
			ErasureRecordSession? record = null,
			string? recordTask = null)
			: base(requestId, "RunList")
		{
			_paths = paths ?? throw new ArgumentNullException(nameof(paths));
			_method = method;
			_analyzeOnly = analyzeOnly;
			_followLinks = followLinks;
			_record = record;
			_recordTask = recordTask;
		}

		public override bool Validate(out string? errorMessage)
		{
			// An empty list gives the error message and false. A list of one path or more passes,
			// and the paths themselves are not checked.
			if (_paths.Count == 0)
			{
				errorMessage = "RunList requires at least one path.";
				return false;
			}
			errorMessage = null;
			return true;
		}

		public override async Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken)
		{
			// Capture arguments for the worker lambda
			var paths = _paths.ToArray();
			var method = _method;
			var analyzeOnly = _analyzeOnly;
			var followLinks = _followLinks;
			var record = _record;
			var recordTask = _recordTask;

			// Task.Run's token only stops the delegate from starting if cancellation is already
			// requested. A running wipe is stopped through shouldCancel.
			return await Task.Run(() =>
			{
				// Written by the token registration and read by the progress callback. This flag
				// is the engine's only view of cancellation.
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
							LinkTarget = data.LinkTarget,
							ProcessStep = (int)data.ProcessStep,
							IsStepChange = data.IsStepChange
						});
						// False asks the engine to stop processing. For example, if cancellation
						// is requested while the third of five paths is being processed, the next
						// report returns false.
						return !shouldCancel;
					};

					// In analysis-only runs the plain progress callback is used even when a record
					// session exists.
					var callback = record != null && !analyzeOnly
						? record.ObserveList(recordTask, progress)
						: progress;

					bool result = SafeEraseEngine.WipeList(
						paths,
						method,
						analyzeOnly,
						callback,
						followLinks);

					// Cancellation takes precedence over the engine's own result, so a run that
					// was stopped is never reported as successful.
					if (cancellationToken.IsCancellationRequested)
					{
						return OperationResult.Failed("Operation was cancelled.");
					}

					return result
						? OperationResult.Successful()
						: OperationResult.Failed("Failed to run list");
				}
				catch (OperationCanceledException)
				{
					return OperationResult.Failed("Operation was cancelled.");
				}
				catch (Exception ex)
				{
					// Other exceptions are turned into failed results with their message, and
					// nothing from the engine is rethrown to the caller.
					return OperationResult.Failed(ex.Message);
				}
			}, cancellationToken);
		}
	}
}
