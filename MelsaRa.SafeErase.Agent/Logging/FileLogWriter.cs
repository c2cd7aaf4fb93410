using System;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Serialization;
using System.Linq;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.Shared.Lib.Base.Security;

namespace MelsaRa.SafeErase.Agent.Logging
{
	/// <summary>
	/// Handles file writing with rotation support.
	/// </summary>
	internal sealed class FileLogWriter : IDisposable
	{
		/// <summary>
		/// Serializes writes, rotation and MoveTo, so LogFilePath is never swapped while a write or
		/// rotation is using it.
		/// </summary>
		private readonly object _lockObject = new();
		private readonly FileLoggerConfiguration _configuration;
		private bool _disposed;
		private bool _maintenanceDeferred;
		private bool _fileLoggingDisabled;

		public FileLogWriter(FileLoggerConfiguration configuration)
		{
			_configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

			// Always ensure a valid log file path even when the configuration set an empty LogFilePath.
			var effectiveLogPath = _configuration.GetEffectiveLogPath();
			// The configuration object is shared with the provider and loggers, so the resolved
			// path is written back into it for all of them.
			if (_configuration.LogFilePath != effectiveLogPath)
			{
				_configuration.LogFilePath = effectiveLogPath;
			}

			// Must run after the path is resolved because it reads LogFilePath. It may replace
			// that path with the temp fallback or turn file logging off.
			EnsureDirectoryExists();

			// Cleanup is deferred until the first WriteLog() call.
			_maintenanceDeferred = true;
		}

		private void EnsureDirectoryExists()
		{
			// Try the configured path first, then a fallback in the temp folder.
			// The first candidate whose directory can be created protected wins.
			var effectiveLogPath = _configuration.LogFilePath;
			var tempDir = Path.Combine(Path.GetTempPath(), "VelmeLio Agent");
			// The fallback keeps the configured file name and only changes the folder to one under
			// the temp path.
			var tempLogPath = Path.Combine(tempDir, Path.GetFileName(effectiveLogPath));

			foreach (var candidate in new[] { effectiveLogPath, tempLogPath })
			{
				try
				{
					var dir = Path.GetDirectoryName(candidate);
					// A bare file name has no directory part, so that candidate is skipped.
					if (string.IsNullOrEmpty(dir))
					{
						continue;
					}

					if (ProtectedDirectory.TryCreate(dir, out _))
					{
						_configuration.LogFilePath = candidate;
						return;
					}
				}
				catch (Exception)
				{
					// Protection breakage — try the next candidate.
				}
			}

			// Nowhere protected to put it: no log file from the agent at all.
			_fileLoggingDisabled = true;
		}

		public void WriteLog(string logLine)
		{
			// Once file logging is disabled it stays disabled. MoveTo does not turn it back on.
			if (_disposed || _fileLoggingDisabled)
			{
				return;
			}

			lock (_lockObject)
			{
				try
				{
					// First write: housekeeping deferred from construction (see ctor).
					if (_maintenanceDeferred)
					{
						// Cleared before the cleanup runs, so a failing cleanup is not retried on
						// every write.
						_maintenanceDeferred = false;
						CleanupOldLogs();
					}

					// Rotate if needed
					RotateLogIfNeeded();

					// Rotation is checked before the append, so a file can grow past the limit by
					// one line before the next write rotates it.
					File.AppendAllText(_configuration.LogFilePath, logLine + Environment.NewLine);
				}
				catch (Exception)
				{
					// Logger failures must never crash the agent.
				}
			}
		}

		private void RotateLogIfNeeded()
		{
			if (!File.Exists(_configuration.LogFilePath))
			{
				return;
			}

			try
			{
				var fileInfo = new FileInfo(_configuration.LogFilePath);
				// Only a file strictly larger than the limit rotates. With the 10 MB default, a
				// file of exactly 10,485,760 bytes keeps growing.
				if (fileInfo.Length <= _configuration.MaxFileSizeBytes)
				{
					return;
				}

				// Rotation: archive the current log by date or by number
				if (_configuration.UseTimestampArchives)
				{
					RotateWithTimestamp();
				}
				else
				{
					RotateWithNumbers();
				}
			}
			catch (Exception)
			{
				// Silently ignore rotation failures to not break logging
			}
		}

		/// <summary>
		/// With MaxBackupFiles 5: .5 is deleted, .4 to .1 each move up one slot, then the active
		/// file becomes .1. With 0 the loop does nothing and the active file still goes to .1.
		/// </summary>
		private void RotateWithNumbers()
		{
			// Delete the oldest file if it exists
			var oldestPath = $"{_configuration.LogFilePath}.{_configuration.MaxBackupFiles}";
			if (File.Exists(oldestPath))
			{
				File.Delete(oldestPath);
			}

			// Shift existing files
			for (var i = _configuration.MaxBackupFiles - 1; i >= 1; i--)
			{
				// Runs from the highest index down, so each move lands on a slot that was just
				// vacated.
				var sourcePath = $"{_configuration.LogFilePath}.{i}";
				var destPath = $"{_configuration.LogFilePath}.{i + 1}";
				if (File.Exists(sourcePath))
				{
					File.Move(sourcePath, destPath, true);
				}
			}

			// Move current file to .1
			var backupPath = _configuration.LogFilePath + ".1";
			// The active path no longer exists after this. The next append creates it again.
			File.Move(_configuration.LogFilePath, backupPath, true);
		}

		private void RotateWithTimestamp()
		{
			// Get current timestamp in format: YYYY-MM-DD
			var timestamp = DateTime.Now.ToString("yyyy-MM-dd");
			var directory = Path.GetDirectoryName(_configuration.LogFilePath) ?? string.Empty;
			var fileNameWithoutExt = Path.GetFileNameWithoutExtension(_configuration.LogFilePath);
			var extension = Path.GetExtension(_configuration.LogFilePath);

			// Create new filename with timestamp
			var archiveFileName = $"{fileNameWithoutExt}.{timestamp}{extension}";
			var archivePath = Path.Combine(directory, archiveFileName);

			// If file with same timestamp exists, append a counter
			var counter = 1;
			// If name.<date>.ext is taken, the archive becomes name.<date>.1.ext, then .2, and so
			// on.
			while (File.Exists(archivePath))
			{
				archiveFileName = $"{fileNameWithoutExt}.{timestamp}.{counter}{extension}";
				archivePath = Path.Combine(directory, archiveFileName);
				counter++;
			}

			// Move current log to archive
			File.Move(_configuration.LogFilePath, archivePath, false);

			// Clean up old archived files (keep only MaxBackupFiles)
			CleanupExcessArchives(directory, fileNameWithoutExt, extension);
		}

		private void CleanupExcessArchives(string directory, string fileNameWithoutExt, string extension)
		{
			try
			{
				// Find all archive files matching the pattern
				var searchPattern = $"{fileNameWithoutExt}.*{extension}";
				// Sorted newest first by last write time, so Skip keeps the MaxBackupFiles most
				// recent archives.
				var archiveFiles = Directory.GetFiles(directory, searchPattern)
					.Where(f => f != _configuration.LogFilePath)
					.Select(f => new FileInfo(f))
					.OrderByDescending(f => f.LastWriteTime)
					.ToList();

				// Remove excess files beyond MaxBackupFiles
				if (archiveFiles.Count > _configuration.MaxBackupFiles)
				{
					var filesToDelete = archiveFiles.Skip(_configuration.MaxBackupFiles);
					foreach (var file in filesToDelete)
					{
						file.Delete();
					}
				}
			}
			catch (Exception)
			{
				// Silently ignore cleanup failures
			}
		}

		private void CleanupOldLogs()
		{
			// Zero turns age-based cleanup off.
			if (_configuration.MaxLogAgeDays <= 0)
			{
				return;
			}

			try
			{
				var directory = Path.GetDirectoryName(_configuration.LogFilePath) ?? string.Empty;
				var fileNameWithoutExt = Path.GetFileNameWithoutExtension(_configuration.LogFilePath);
				var extension = Path.GetExtension(_configuration.LogFilePath);
				var searchPattern = $"{fileNameWithoutExt}*{extension}";

				// With MaxLogAgeDays 30, files last written more than 30 days before now are
				// deleted. The active file is excluded.
				var cutoffDate = DateTime.Now.AddDays(-_configuration.MaxLogAgeDays);
				var filesToDelete = Directory.GetFiles(directory, searchPattern)
					.Where(f => f != _configuration.LogFilePath)
					.Select(f => new FileInfo(f))
					.Where(f => f.LastWriteTime < cutoffDate)
					.ToList();

				foreach (var file in filesToDelete)
				{
					file.Delete();
				}
			}
			catch (Exception)
			{
				// Silently ignore cleanup failures
			}
		}

	/// <summary>
	/// Relocates the active log file into <paramref name="folder"/> and returns
	/// the new path.
	///
	/// The destination keeps the current filename. The existing file is copied
	/// so the entries written before the move are not lost, and subsequent
	/// writes go to the new path.
	/// </summary>
	public string? MoveTo(string folder)
	{
		lock (_lockObject)
		{
			var destinationPath = Path.Combine(folder, Path.GetFileName(_configuration.LogFilePath));

			// Compares full paths and ignores case, so a relative or differently cased name for
			// the current folder returns early and never copies a file onto itself.
			if (string.Equals(
					Path.GetFullPath(destinationPath),
					Path.GetFullPath(_configuration.LogFilePath),
					StringComparison.OrdinalIgnoreCase))
			{
				return destinationPath;
			}

			// Exceptions from here on reach the caller. Unlike WriteLog, MoveTo does not catch
			// them.
			Directory.CreateDirectory(folder);

			if (File.Exists(_configuration.LogFilePath))
			{
				// Copy the entries written so far; the old file stays in place.
				File.Copy(_configuration.LogFilePath, destinationPath, overwrite: true);
			}

			// Later writes, rotation and cleanup read LogFilePath each time, so all of them follow
			// the new path.
			_configuration.LogFilePath = destinationPath;
			return destinationPath;
		}
	}

		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}

			// Every write opens and closes the file, so disposing only stops further writes.
			lock (_lockObject)
			{
				_disposed = true;
			}
		}
	}
}
