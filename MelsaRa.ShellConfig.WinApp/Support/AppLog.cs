using MelsaRa.ShellConfig.Lib;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.IO;

namespace MelsaRa.ShellConfig.WinApp.Support
{
    /// <summary>
    /// The application's own log.
    ///
    /// The log goes to the app folder, falling back to the temp folder. In WinPE the app folder
    /// may lie on the RAM disk, which is lost on reboot.
    /// </summary>
    internal static class AppLog
    {
        /// <summary>The log file path, or null when no log file could be written (no Log instance then).</summary>
        public static string FilePath { get; private set; }

        /// <summary>True when the log file lives on the RAM disk (lost on reboot unless copied out).</summary>
        public static bool IsOnRamDisk { get; private set; }

        /// <summary>Creates the shared process <see cref="MelsaRa.Shared.Lib.Base.Logging.Log"/> instance (writing the file), wires
        /// the library's diagnostics, and writes a startup banner.
        /// Must run right at startup (before anything else logs via the shared instance).</summary>
        public static void Initialize()
        {
            try
            {
                // The entry assembly name is used for both the log file name and the banner. The
                // literal covers hosts without an entry assembly.
                string productName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "OOShellConfig";
                // The app folder comes first. The temp folder is used only when no file can be
                // written to the app folder.
                string logFolder = FirstWritableFolder(AppContext.BaseDirectory, Path.GetTempPath());
                if (logFolder is null)
                    return; // no Log instance at all

                string logFile = Path.Combine(logFolder, productName + ".log");
                // The shared instance is set before Initialize, so a failure below reaches the
                // catch, which clears it again.
                Shared.Lib.Base.Logging.Internals.Log = new Log();
                Shared.Lib.Base.Logging.Internals.Log.Initialize(logFile, productName, 50, false, false, true);
                FilePath = logFile;
                // This flag lets the banner warn that the log is lost on reboot.
                IsOnRamDisk = IsRamDiskPath(logFolder);
                // From here on, library diagnostics land in this log.
                Diagnostics.Handler = WriteLibraryMessage;
                Shared.Lib.Base.Logging.Internals.Log?.Info($"{productName} {MelsaRa.Shared.Lib.Base.Config.Product.VersionString} started");
                Shared.Lib.Base.Logging.Internals.Log?.Info("Log file: " + logFile + (IsOnRamDisk ? " (RAM disk - lost on reboot unless the hosting product copies it out)" : ""));
                Shared.Lib.Base.Logging.Internals.Log?.Info("Command line: " + Environment.CommandLine);
            }
            catch
            {
                // Logging must never stop startup.
                Shared.Lib.Base.Logging.Internals.Log = null;
                // With FilePath null, BootMediumLogs leaves the own log out of its copies.
                FilePath = null;
            }
        }

        /// <summary>
        /// Logs the exit reason and closes the log.
        /// </summary>
        public static void Finish(string reason)
        {
            // Does nothing when Initialize produced no log.
            Shared.Lib.Base.Logging.Internals.Log?.Info("Finished: " + reason);
            Shared.Lib.Base.Logging.Internals.Log?.DeInitialize();
        }

        // Maps ShellConfig.Lib.Diagnostics messages onto the process log.
        private static void WriteLibraryMessage(Diagnostics.Severity severity, string source, string message, System.Exception exception)
        {
            string text = "[" + source + "] " + message;

            switch (severity)
            {
                case Diagnostics.Severity.Error:
                    Shared.Lib.Base.Logging.Internals.Log?.Error(text);
                    break;

                case Diagnostics.Severity.Warning:
                    Shared.Lib.Base.Logging.Internals.Log?.Warning(text);
                    break;

                case Diagnostics.Severity.Debug:
                    Shared.Lib.Base.Logging.Internals.Log?.Debug(text);
                    break;

                // Any other severity value logs as Info.
                default:
                    Shared.Lib.Base.Logging.Internals.Log?.Info(text);
                    break;
            }

            // Exception details for warnings and errors.
            if (exception != null && severity >= Diagnostics.Severity.Warning)
                Shared.Lib.Base.Logging.Internals.Log?.Debug($"[{source}] {exception}");
        }

        // The first candidate existing (or creatable) and writable, else null.
        private static string FirstWritableFolder(params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                // Blank entries, such as an empty temp path, are skipped.
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                try
                {
                    if (!Directory.Exists(candidate))
                        Directory.CreateDirectory(candidate);
                    // The random name keeps the probe from hitting an existing file. Writing and
                    // deleting it tests write access, which existence alone does not.
                    string probe = Path.Combine(candidate, "." + Guid.NewGuid().ToString("N") + ".tmp");
                    File.WriteAllText(probe, "x");
                    File.Delete(probe);
                    return candidate;
                }
                catch
                {
                    // Try the next candidate.
                }
            }

            return null;
        }

        // True for the WinPE system drive X: or a RAM drive.
        private static bool IsRamDiskPath(string path)
        {
            try
            {
                string root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root))
                    return false;
                // X: counts as a RAM disk by its letter alone. DriveInfo catches other RAM drives.
                return root.StartsWith("X:", StringComparison.OrdinalIgnoreCase) ||
                       new DriveInfo(root).DriveType == DriveType.Ram;
            }
            catch
            {
                // A drive that cannot be queried counts as not RAM.
                return false;
            }
        }
    }
}
