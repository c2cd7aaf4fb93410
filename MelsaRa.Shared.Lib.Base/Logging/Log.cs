using System.Globalization;
using System.Text;

namespace MelsaRa.Shared.Lib.Base.Logging
{
    /// <summary>
    /// Appends level-tagged, timestamped lines to the log file named in <see cref="Initialize"/>.
    /// Callers log from worker threads, so every write is serialized.
    /// </summary>
    public class Log
    {
        private readonly object _sync = new object();
        private string _logFile;
        private long _maxSizeBytes;
        private bool _logDebug;
        private bool _logToConsole;

        /// <summary>
        /// Opens the log.
        /// </summary>
        /// <param name="logFile">The file the lines are appended to; its folder is created.</param>
        /// <param name="productName">Written into the first line of every session.</param>
        /// <param name="maxSizeMegabytes">A file that has grown past this size is started anew (0: no limit).</param>
        /// <param name="logDebug">True: Debug lines are written too; else Info and above.</param>
        /// <param name="logToConsole">True: every line goes to the console as well.</param>
        /// <param name="append">True: a session continues the existing file; false: the file is started anew.</param>
        public void Initialize(string logFile, string productName, int maxSizeMegabytes, bool logDebug, bool logToConsole, bool append)
        {
            lock (_sync)
            {
                _logFile = logFile;
                _maxSizeBytes = maxSizeMegabytes * 1024L * 1024L;
                _logDebug = logDebug;
                _logToConsole = logToConsole;

                string folder = Path.GetDirectoryName(Path.GetFullPath(logFile));
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                if (!append || (_maxSizeBytes > 0 && File.Exists(logFile) && new FileInfo(logFile).Length > _maxSizeBytes))
                    File.WriteAllText(logFile, string.Empty);
            }
            Write("INFO", $"==== {productName} log opened ====");
        }

        /// <summary>Closes the log; later calls write nothing.</summary>
        public void DeInitialize()
        {
            Write("INFO", "==== log closed ====");
            lock (_sync)
                _logFile = null;
        }

        public void Debug(string format, params object[] args)
        {
            if (_logDebug)
                Write("DEBUG", Format(format, args));
        }

        public void Info(string format, params object[] args) => Write("INFO", Format(format, args));

        public void Warning(string format, params object[] args) => Write("WARNING", Format(format, args));

        public void Error(string format, params object[] args) => Write("ERROR", Format(format, args));

        public void Error(Exception ex) => Write("ERROR", ex.ToString());

        public void Error(Exception ex, string format, params object[] args) =>
            Write("ERROR", Format(format, args) + Environment.NewLine + ex);

        // Text without arguments is written as it is (it may hold braces from paths); a single
        // dictionary argument without placeholders is appended as key=value pairs.
        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
                return format;
            if (args.Length == 1 && args[0] is IDictionary<string, object> values && !format.Contains("{0"))
                return format + " " + string.Join(", ", values.Select(pair => pair.Key + "=" + pair.Value));
            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                return format + " " + string.Join(", ", args);
            }
        }

        private void Write(string level, string text)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{Environment.CurrentManagedThreadId}] {text}";
            lock (_sync)
            {
                if (_logFile == null)
                    return;
                if (_logToConsole)
                    Console.WriteLine(line);
                try
                {
                    File.AppendAllText(_logFile, line + Environment.NewLine, Encoding.UTF8);
                }
                catch (IOException)
                {
                    // Logging never stops the caller.
                }
            }
        }
    }
}
