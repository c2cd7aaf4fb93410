/*
 * Common base for agent operations. It holds the request id and operation type and leaves
 * validation and execution to subclasses. It relays progress to ProgressChanged subscribers and
 * logs milestones once a logger has been set through SetLogger.
 */
using Microsoft.Extensions.Logging;
using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Agent.Operations {
	/// <summary>
	/// Base implementation for agent operations with common functionality
	/// </summary>
	public abstract class BaseAgentOperation : IAgentOperation {
		public string RequestId { get; }
		public string OperationType { get; }
		public event Action<ProgressUpdate> ProgressChanged;

		/// <summary>
		/// Stays null until SetLogger is called, so uses of it check for null.
		/// </summary>
		protected ILogger Logger { get; set; }

		/// <summary>
		/// Wires the operation to the agent log
		/// </summary>
		internal void SetLogger(ILogger logger) {
			Logger = logger;
		}

		protected BaseAgentOperation(string requestId, string operationType) {
			RequestId = requestId ?? throw new ArgumentNullException(nameof(requestId));
			OperationType = operationType ?? throw new ArgumentNullException(nameof(operationType));
		}

		public abstract bool Validate(out string errorMessage);
		public abstract Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken);

		protected virtual void OnProgressChanged(ProgressUpdate progress) {
			ProgressChanged?.Invoke(progress);

			// Log significant progress milestones
			if (Logger != null) {
				// Only multiples of 25 are logged: 50 logs and 60 does not. A repeated update at
				// such a value logs again.
				if (progress.PercentComplete % 25 == 0 || progress.PercentComplete == 100) {
					Logger.LogDebug("[{RequestId}] {OperationType} progress: {Percent}%",
						RequestId, OperationType, progress.PercentComplete);
				}
			}
		}
	}
}
