using FileLoggerConfiguration = MelsaRa.SafeErase.Agent.Logging.FileLoggerConfiguration;

using System;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO;

namespace MelsaRa.SafeErase.Agent.Logging
{
	[ProviderAlias("File")]
	public sealed class FileLoggerProvider : ILoggerProvider
	{
		private readonly FileLoggerConfiguration _configuration;
		private readonly FileLogWriter _writer;
		/// <summary>
		/// One logger per category. All of them share the single writer and its lock.
		/// </summary>
		private readonly ConcurrentDictionary<string, FileLogger> _loggers = new();

		public FileLoggerProvider(FileLoggerConfiguration configuration)
		{
			_configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
			_writer = new FileLogWriter(configuration);

			// Publish the active instance so the service can ask it to move
			// its log file later.
			Current = this;
		}

		/// <summary>
		/// The most recently created provider instance, or null once it has
		/// been disposed.
		/// </summary>
		public static FileLoggerProvider? Current { get; private set; }

		public ILogger CreateLogger(string categoryName)
		{
			return _loggers.GetOrAdd(categoryName, name => new FileLogger(name, _configuration, _writer));
		}

		/// <summary>
		/// Moves the active log file into <paramref name="folder"/> and returns
		/// the new path.
		/// </summary>
		public string? MoveTo(string folder)
		{
			return _writer.MoveTo(folder);
		}

		public void Dispose()
		{
			// Clears Current only if it still points at this instance, so disposing an older
			// provider leaves a newer one published.
			if (ReferenceEquals(Current, this))
			{
				Current = null;
			}
			_loggers.Clear();
			// Loggers already handed out keep this writer, which drops their writes after
			// disposal.
			_writer.Dispose();
		}
	}
}
