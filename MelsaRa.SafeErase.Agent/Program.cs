/*
 * Entry point that configures and runs the agent as a Windows service. It loads the required
 * appsettings.json, sets up console, event log and file logging, registers AgentService with the
 * Agent configuration section, and builds the host. Before running, it validates the agent
 * configuration. When running as SYSTEM outside a recovery environment, it also checks the install
 * folder's permissions. Exit code 1 means invalid configuration, 2 an unprotected folder and 0 a
 * normal end.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MelsaRa.SafeErase.Agent;
using MelsaRa.SafeErase.Agent.Configuration;
using MelsaRa.SafeErase.Agent.Logging;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Configuration.Settings;
using MelsaRa.SafeErase.Function.Platform;
using System.Security.Principal;

internal class Program {

	private static async Task<int> Main(string[] args) {

		HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

		// optional: false makes startup fail if the file is missing from the program folder.
		builder.Configuration
			.SetBasePath(AppContext.BaseDirectory)
			.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);

		builder.Logging.ClearProviders();
		builder.Logging.AddConsole();
		builder.Logging.AddEventLog(settings => settings.SourceName = "OO SafeErase Agent");
		// The event log receives only Error and Critical entries; console and file logging use
		// their own levels.
		builder.Logging.AddFilter<Microsoft.Extensions.Logging.EventLog.EventLogLoggerProvider>(
			level => level >= LogLevel.Error);

		FileLoggerConfiguration fileLogConfig = builder.Configuration
			.GetSection("Logging:File")
			.Get<FileLoggerConfiguration>() ?? new FileLoggerConfiguration();

		bool recovery = SharedConfig.IsRecoveryEnvironment;
		// In a recovery environment the stored settings are not loaded and null is passed instead.
		bool detailedLog = GlobalSettings.IsServiceLogDetailed(
			recovery ? null : GlobalSettings.TryLoadForService(), recovery);
		builder.Logging.AddFile(config => {
			config.LogFilePath = fileLogConfig.LogFilePath;
			// Without detailed logging the file level is raised to at least Warning. A configured
			// Debug (1) becomes max(1, 3), which is Warning, while a configured Error (4) stays
			// Error.
			config.MinLogLevel = detailedLog
				? fileLogConfig.MinLogLevel
				: (LogLevel)Math.Max((int)fileLogConfig.MinLogLevel, (int)LogLevel.Warning);
			config.MaxFileSizeBytes = fileLogConfig.MaxFileSizeBytes;
			config.MaxBackupFiles = fileLogConfig.MaxBackupFiles;
			config.MaxLogAgeDays = fileLogConfig.MaxLogAgeDays;
			config.UseTimestampArchives = fileLogConfig.UseTimestampArchives;
		});
		builder.Services.AddWindowsService(options =>
			options.ServiceName = SharedGlobals.AgentName);

		// Gives hosted services twenty seconds to finish StopAsync, which includes stopping the
		// pipe server.
		builder.Services.Configure<HostOptions>(options =>
			options.ShutdownTimeout = TimeSpan.FromSeconds(20));

		// Configuration
		builder.Services.Configure<AgentConfiguration>(
			builder.Configuration.GetSection("Agent"));

		// Hosted Service
		builder.Services.AddHostedService<AgentService>();

		IHost host = builder.Build();

		// Validate configuration early
		AgentConfiguration config = builder.Configuration
			.GetSection("Agent")
			.Get<AgentConfiguration>() ?? new AgentConfiguration();

		// The section is bound a second time here, apart from the options registered above. An
		// invalid configuration then ends the process with exit code 1 before the host runs, and
		// the message goes only to the console.
		if (!config.Validate(out string error)) {
			Console.WriteLine($"Configuration validation failed: {error}");
			return 1;
		}

		// A service running as SYSTEM executes commands of its clients, so its own folder must not be changeable by accounts other than SYSTEM and the administrators
		if (WindowsIdentity.GetCurrent().IsSystem && !recovery) {
			// The trailing backslash is trimmed from the base directory before the check.
			List<string> findings = InstallFolderCheck.FindUnprotected(AppContext.BaseDirectory.TrimEnd('\\'));
			if (findings.Count > 0) {
				// The built host's logger is used so that the refusal reaches the configured
				// console, event log and file outputs.
				ILogger logger = host.Services.GetRequiredService<ILoggerFactory>()
					.CreateLogger("MelsaRa.SafeErase.Agent");
				logger.LogError(
					"The service does not start: its folder can be changed by accounts other than SYSTEM and the administrators. Install it to a protected folder or restrict the permissions. {Findings}",
					string.Join("; ", findings));
				return 2;
			}
		}

		// Returns only after the host has shut down, which then yields exit code 0.
		await host.RunAsync();
		return 0;
	}
}
