/*
 * Formats log entries as text lines and passes each finished entry to a FileLogWriter. The
 * configured MinLogLevel decides which levels pass, and entries that have neither a message nor an
 * exception are dropped. Each entry carries a local timestamp, a short level tag and the category
 * name, followed by details of any exception.
 */
using FileLoggerConfiguration = MelsaRa.SafeErase.Agent.Logging.FileLoggerConfiguration;

using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Configuration;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.Shared.Lib.Base.Security;

namespace MelsaRa.SafeErase.Agent.Logging
{
	/// <summary>
	/// ILogger implementation that writes to a file.
	/// </summary>
	internal sealed class FileLogger : ILogger
	{
		/// <summary>
		/// Supplies the MinLogLevel threshold that IsEnabled checks on every Log call.
		/// </summary>
		private FileLoggerConfiguration _configuration;
		/// <summary>
		/// Receives each complete entry as one string, which may span several lines when exception
		/// details are appended.
		/// </summary>
		private FileLogWriter _writer;
		private readonly string _categoryName;

		public FileLogger(string categoryName, FileLoggerConfiguration configuration, FileLogWriter writer)
		{
			_configuration = configuration;
			_writer = writer;
			_categoryName = categoryName;
		}

		/// <summary>
		/// Returns null, so a caller's using block around a scope disposes nothing and adds nothing
		/// to the entries.
		/// </summary>
		public IDisposable? BeginScope<TState>(TState state)
		{
			// We don't support scoped logging for file logger
			return null;
		}

		public bool IsEnabled(LogLevel logLevel)
		{
			// Relies on the LogLevel ordering Trace < Debug < Information < Warning < Error <
			// Critical. With MinLogLevel set to Warning, only Warning, Error and Critical pass.
			return logLevel >= _configuration.MinLogLevel;
		}

		public void Log<TState>(
			LogLevel logLevel,
			EventId eventId,
			TState state,
			Exception? exception,
			Func<TState, Exception?, string> formatter)
		{
			if (!IsEnabled(logLevel))
			{
				return;
			}

			ArgumentNullException.ThrowIfNull(formatter);

			var logMessage = formatter(state, exception);
			// An empty message is still written when an exception is present, because the
			// exception lines below carry the content.
			if (string.IsNullOrEmpty(logMessage) && exception == null)
			{
				return;
			}

			// Format the log entry
			var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
			var logLevelString = GetLogLevelString(logLevel);
			// Produces, for example, "[timestamp] [WARN] Category: message", where the timestamp
			// is local time with milliseconds.
			var logEntry = $"[{timestamp}] [{logLevelString}] {_categoryName}: {logMessage}";

			// Add exception details if present
			if (exception != null)
			{
				// Records the type name and message of the exception and of its immediate inner
				// exception only. Deeper inner exceptions are left out.
				logEntry += Environment.NewLine + "Exception: " + exception.GetType().Name + ": " + exception.Message;
				if (!string.IsNullOrEmpty(exception.StackTrace))
				{
					logEntry += Environment.NewLine + "StackTrace: " + exception.StackTrace;
				}
				if (exception.InnerException != null)
				{
					logEntry += Environment.NewLine + "InnerException: " + exception.InnerException.GetType().Name + ": " + exception.InnerException.Message;
				}
			}

			_writer.WriteLog(logEntry);
		}

		private static string GetLogLevelString(LogLevel logLevel)
		{
			// LogLevel.None and any undefined value fall through to "UNKNOWN".
			return logLevel switch
			{
				LogLevel.Trace => "TRACE",
				LogLevel.Debug => "DEBUG",
				LogLevel.Information => "INFO",
				LogLevel.Warning => "WARN",
				LogLevel.Error => "ERROR",
				LogLevel.Critical => "CRITICAL",
				_ => "UNKNOWN"
			};
		}
	}
}
