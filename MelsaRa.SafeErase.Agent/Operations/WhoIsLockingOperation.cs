/*
 * Reports, as an agent operation, the names of processes that hold a lock on one path. The path is
 * checked for blankness, then looked up on a thread-pool task, and the result or error is wrapped
 * in an OperationResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.Extensions.Logging;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Agent.Operations
{
	/// <summary>
	/// Agent operation for discovering locking processes.
	/// </summary>
	public class WhoIsLockingOperation : BaseAgentOperation
	{
		private readonly string _path;

		public WhoIsLockingOperation(string requestId, string path)
			: base(requestId, "WhoIsLocking")
		{
			// Null is rejected at construction; empty or whitespace paths are left for Validate to
			// report.
			_path = path ?? throw new ArgumentNullException(nameof(path));
		}

		public override bool Validate(out string? errorMessage)
		{
			if (string.IsNullOrWhiteSpace(_path))
			{
				errorMessage = "File path cannot be empty.";
				return false;
			}
			errorMessage = null;
			return true;
		}

		public override Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken)
		{
			// The token only keeps the task from starting if it is already cancelled; the lookup
			// itself does not observe it.
			return Task.Run(() =>
			{
				try
				{
					Logger?.LogDebug("Checking which processes are locking: {Path}", _path);
					
					// Only each process's name goes into the payload.
					var lockingProcesses = FileUtil.WhoIsLocking(_path)
						.Select(p => p.ProcessName)
						.ToList();

					Logger?.LogDebug(
						"Found {Count} locking process(es) for {Path}", 
						lockingProcesses.Count, 
						_path);

					return OperationResult.Successful(data: AgentProtocol.CreateLockingProcessesPayload(
						lockingProcesses,
						_path));
				}
				catch (Exception ex)
				{
					// Failures are logged and returned as a failed result instead of being thrown.
					Logger?.LogError(ex, "Failed to check locking processes for {Path}", _path);
					return OperationResult.Failed($"Failed to check locking processes: {ex.Message}");
				}
			}, cancellationToken);
		}
	}
}
