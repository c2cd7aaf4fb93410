/*
 * Hosts the agent as a background service. At start it builds the operation coordinator from the
 * agent configuration and wraps it in a named pipe server. It then clears leftover fill files from
 * an interrupted free space erasure, starts the pipe server and launches timestamping of pending
 * erasure records, and idles until the host cancels. StopAsync tears things down with the pipe
 * server stopped and disposed before the coordinator it feeds.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MelsaRa.SafeErase.Agent.Communication;
using MelsaRa.SafeErase.Agent.Configuration;
using MelsaRa.SafeErase.Agent.Coordination;
using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Agent {
	/// <summary>
	/// Main Agent service that manages IPC communication and operation coordination
	/// </summary>
	public class AgentService : BackgroundService {
		private readonly ILogger<AgentService> _logger;
		private readonly AgentConfiguration _configuration;
		/// <summary>
		/// Both stay null until ExecuteAsync creates them, so StopAsync has to check them before
		/// use.
		/// </summary>
		private NamedPipeServer _pipeServer;
		private ServiceCoordinator _coordinator;

		public AgentService(
			ILogger<AgentService> logger,
			IOptions<AgentConfiguration> configuration) {
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_configuration = configuration?.Value ?? throw new ArgumentNullException(nameof(configuration));
		}

		protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
			try {
				_logger.LogDebug("SafeErase Agent initializing (Debug level test)");
				_logger.LogInformation("SafeErase Agent starting with configuration: PipeName={PipeName}, MaxConcurrentOperations={MaxOps}, SessionTimeout={SessionTimeout}min",
									 _configuration.PipeName,
									 _configuration.MaxConcurrentOperations,
									 _configuration.SessionTimeoutMinutes);

				// Initialize coordinator with configuration
				_coordinator = new ServiceCoordinator(
					_logger,
					_configuration.MaxConcurrentOperations,
					TimeSpan.FromMinutes(_configuration.SessionTimeoutMinutes));

				// The administrator gate cannot be switched off
				if (!_configuration.RequireAdminForOperations) {
					// This only produces a warning; the method goes on with the same setup
					// whatever the setting says.
					_logger.LogWarning("RequireAdminForOperations = false is ignored: erasing through the service always needs an administrator");
				}

				// Initialize named pipe server
				_pipeServer = new NamedPipeServer(_configuration.PipeName, _coordinator, _logger);

				// An interrupted free space erasure can leave fill files on local volumes
				try {
					// A failure here is only logged, so leftover fill files never keep the service
					// from starting.
					int removedFill = SafeErase.Function.Core.FreeSpaceLeftovers.RemoveFromLocalVolumes();
					if (removedFill > 0) {
						_logger.LogWarning("Removed {Count} fill files of an interrupted free space erasure", removedFill);
					}
				} catch (Exception ex) {
					_logger.LogWarning(ex, "Fill files of an interrupted free space erasure not checked");
				}

				// Start the IPC server
				await _pipeServer.StartAsync(stoppingToken);

				// Add pending timestamps to erasure records in the background
				ServiceCoordinator coordinator = _coordinator;
				// The task is discarded and nothing awaits it, so its exceptions are caught and
				// logged inside. The stopping token only keeps it from starting once shutdown has
				// begun; it does not interrupt stamping already under way.
				_ = Task.Run(() => {
					try {
						coordinator.StampPendingRecords();
					} catch (Exception ex) {
						_logger.LogWarning(ex, "Adding pending timestamps to erasure records failed");
					}
				}, stoppingToken);

				_logger.LogInformation("SafeErase Agent started successfully");
				_logger.LogDebug("Agent main loop starting");

				// Keep the service running
				await Task.Delay(Timeout.Infinite, stoppingToken);
			} catch (OperationCanceledException) {
				// Reached when the stopping token cancels the endless delay, which is a normal
				// shutdown.
				_logger.LogInformation("SafeErase Agent is shutting down");
			} catch (Exception ex) {
				_logger.LogError(ex, "Fatal error in SafeErase Agent");
				// Any other failure is logged and rethrown so the host sees that the service ended
				// abnormally.
				throw;
			}
		}

		public async override Task StopAsync(CancellationToken cancellationToken) {
			_logger.LogInformation("SafeErase Agent stopping...");

			// ExecuteAsync may have failed, or not run, before the server and coordinator were
			// created.
			if (_pipeServer != null) {
				await _pipeServer.StopAsync(cancellationToken);
				_pipeServer.Dispose();
			}

			_coordinator?.Dispose();

			// base.StopAsync signals the stopping token, which ends the endless delay in
			// ExecuteAsync.
			await base.StopAsync(cancellationToken);
			_logger.LogInformation("SafeErase Agent stopped");
		}
	}
}
