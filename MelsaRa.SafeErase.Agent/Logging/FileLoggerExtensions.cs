/*
 * Registers the file logger: it builds and validates a configuration, fixes its log path, then
 * adds one provider instance as a singleton.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging.Configuration;

namespace MelsaRa.SafeErase.Agent.Logging
{
	/// <summary>
	/// Extension methods for adding file logging to logging builder.
	/// </summary>
	public static class FileLoggerExtensions
	{
		public static ILoggingBuilder AddFile(
			this ILoggingBuilder builder,
			Action<FileLoggerConfiguration>? configure = null)
		{
			var configuration = new FileLoggerConfiguration();
			configure?.Invoke(configuration);

			// Invalid settings stop setup here with an exception that carries the validation
			// message.
			if (!configuration.Validate(out var errorMessage))
			{
				throw new InvalidOperationException($"File logger configuration is invalid: {errorMessage}");
			}

			configuration.LogFilePath = configuration.GetEffectiveLogPath();

			// TryAddEnumerable skips the descriptor if a FileLoggerProvider is already registered,
			// though the instance above has been constructed either way.
			builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider>(
				new FileLoggerProvider(configuration)));

			LoggerProviderOptions.RegisterProviderOptions<
				FileLoggerConfiguration, FileLoggerProvider>(builder.Services);

			return builder;
		}
	}
}
