using System;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// The library's messages. The program sets <see cref="Handler"/> to write them into its log.
    /// </summary>
    public static class Diagnostics
    {
        public enum Severity
        {
            Debug,
            Info,
            Warning,
            Error,
        }

        /// <summary>Receives severity, source (the reporting class), message and the exception, if any.</summary>
        public static Action<Severity, string, string, Exception?>? Handler { get; set; }

        internal static void Report(Severity severity, string source, string message, Exception? exception = null)
        {
            Handler?.Invoke(severity, source, message, exception);
        }
    }
}
