/*
 * Holds the file logger's settings and their defaults. A blank log path is resolved to a default
 * under the machine-wide application data folder, and Validate checks the values before use,
 * reporting the first problem it finds.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Serialization;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.Shared.Lib.Base.Security;

namespace MelsaRa.SafeErase.Agent.Logging
{
	/// <summary>
	/// Configuration for file logging.
	/// </summary>
	public sealed class FileLoggerConfiguration
	{
		public string LogFilePath { get; set; } = string.Empty;

		[JsonConverter(typeof(JsonStringEnumConverter))]
		public LogLevel MinLogLevel { get; set; } = LogLevel.Warning;

		/// <summary>
		/// The default cap is 10 * 1024 * 1024 = 10,485,760 bytes.
		/// </summary>
		public long MaxFileSizeBytes { get; set; } = 10 * 1024 * 1024; // 10MB
		public int MaxBackupFiles { get; set; } = 5;
		public int MaxLogAgeDays { get; set; } = 30;

		/// <summary>
		/// If true, use date-based archive filenames (name.2024-12-25.ext, name.2024-12-25.1.ext, etc.).
		/// If false, use numbered filenames (name.ext.1, name.ext.2, etc.).
		/// </summary>
		public bool UseTimestampArchives { get; set; } = false;

		/// <summary>
		/// Returns LogFilePath as set unless it is null, empty or whitespace; the property itself
		/// is not changed here.
		/// </summary>
		public string GetEffectiveLogPath()
		{
			if (string.IsNullOrWhiteSpace(LogFilePath))
			{
				return GetDefaultLogPath();
			}
			return LogFilePath;
		}

		private static string GetDefaultLogPath()
		{
			var basePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			return Path.Combine(basePath, SharedGlobals.AgentLogRelativePath);
		}

		/// <summary>
		/// Checks run in order and stop at the first failure. The path check uses the effective
		/// path, so an empty LogFilePath passes when the default path has a directory, and zero
		/// backups or zero days are accepted.
		/// </summary>
		public bool Validate(out string errorMessage)
		{
			var logPath = GetEffectiveLogPath();
			try
			{
				var directory = Path.GetDirectoryName(logPath);
				if (string.IsNullOrWhiteSpace(directory))
				{
					errorMessage = "Invalid log file path";
					return false;
				}
			}
			catch (Exception ex)
			{
				errorMessage = $"Invalid log file path: {ex.Message}";
				return false;
			}

			if (MaxFileSizeBytes <= 0)
			{
				errorMessage = "MaxFileSizeBytes must be greater than 0";
				return false;
			}

			if (MaxBackupFiles < 0)
			{
				errorMessage = "MaxBackupFiles cannot be negative";
				return false;
			}

			if (MaxLogAgeDays < 0)
			{
				errorMessage = "MaxLogAgeDays cannot be negative";
				return false;
			}

			errorMessage = string.Empty;
			return true;
		}
	}
}
