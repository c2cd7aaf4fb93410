using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.ShellConfig.WinApp.Support
{
    /// <summary>
    /// Copies the current logs onto the boot medium's log folder: the application's own log,
    /// WinPE's wpeinit/winpeshl logs, the setup logs and the DISM log.
    ///
    /// Best-effort, never fails its caller: not in automatic mode, and when no writable boot medium
    /// is found the copy is skipped; AppLog.FilePath stays the local log in any case.
    /// </summary>
    internal static class BootMediumLogs
    {
        private const string LogFolderName = "OOLogs";

        // One folder per app start
        private static readonly string SessionFolderName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        // Serializes the copies across the app
        private static readonly object CopyLock = new object();

        // Copies the current logs into this session's folder on the boot medium; never throws
        public static void Copy(string occasion)
        {
            // Automatic mode never copies to the boot medium.
            if (App.AutomaticMode)
                return;
            // Two copies never write into the session folder at the same time.
            lock (CopyLock)
            {
                try
                {
                    string bootMedium = FindBootMedium();
                    if (bootMedium is null)
                    {
                        Shared.Lib.Base.Logging.Internals.Log?.Info("Logs not copied to the boot medium (" + occasion + "): no writable boot medium found");
                        return;
                    }

                    // Every call in one app start targets the same folder, so a later occasion
                    // replaces the files copied earlier.
                    string target = Path.Combine(bootMedium, LogFolderName, SessionFolderName);
                    Directory.CreateDirectory(target);
                    Shared.Lib.Base.Logging.Internals.Log?.Info($"Copying the logs to {target} ({occasion})");

                    int copied = 0;
                    // The case-insensitive Distinct keeps a path listed twice from being copied
                    // twice.
                    foreach (string source in CandidateFiles().Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        // Only the file name is kept, so sources sharing a name would overwrite
                        // each other in the target.
                        if (CopyShared(source, Path.Combine(target, Path.GetFileName(source))))
                            copied++;
                    }

                    Shared.Lib.Base.Logging.Internals.Log?.Debug($"{copied} log file(s) copied to {target}");
                }
                catch (Exception ex)
                {
                    Shared.Lib.Base.Logging.Internals.Log?.Info("Logs not copied to the boot medium (" + occasion + "): " + ex.Message);
                }
            }
        }

        // The source files in order: own log, then whatever WinPE, setup and DISM wrote
        private static IEnumerable<string> CandidateFiles()
        {
            if (!string.IsNullOrEmpty(AppLog.FilePath))
                yield return AppLog.FilePath;

            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Falls back to the WinPE system folder when the special-folder lookup comes back
            // empty.
            if (string.IsNullOrEmpty(windows))
                windows = @"X:\Windows";
            yield return Path.Combine(windows, "System32", "wpeinit.log");
            yield return Path.Combine(windows, "System32", "winpeshl.log");
            yield return Path.Combine(windows, "INF", "setupapi.dev.log");
            yield return Path.Combine(windows, "INF", "setupapi.app.log");
            yield return Path.Combine(windows, "Panther", "setupact.log");
            yield return Path.Combine(windows, "Logs", "DISM", "dism.log");
        }

        // Copies a file that may still be open for writing elsewhere; false when it is
        // missing or cannot be copied
        private static bool CopyShared(string source, string destination)
        {
            try
            {
                if (!File.Exists(source))
                    return false;
                // Sharing Write and Delete lets this open files that are still held open for
                // writing, including this process's own log.
                using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                // Create truncates a copy left by an earlier occasion.
                using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Read);
                input.CopyTo(output);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // The boot RAM disk's source drive per the registry; without it the first fixed or
        // removable drive carrying a sources\boot.wim
        // Returns null when the boot medium found is not writable
        private static string FindBootMedium()
        {
            string sourceDrive = null;
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control");
                // A missing key or a non-string value leaves sourceDrive null, and the drive scan
                // takes over.
                sourceDrive = key?.GetValue("PEBootRamdiskSourceDrive") as string;
            }
            catch
            {
                // No WinPE registry information available
            }

            if (!string.IsNullOrWhiteSpace(sourceDrive))
            {
                // Only the root is kept, e.g. "D:\sources" becomes "D:\".
                string bootMedium = Path.GetPathRoot(sourceDrive.Trim());
                // A registry-named medium that is not writable ends the search, and the drive scan
                // is not tried.
                return IsWritableMedium(bootMedium) ? bootMedium : null;
            }

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    // X: is skipped as the RAM system drive. Only ready removable or fixed drives
                    // are checked.
                    if (drive.Name.StartsWith("X:", StringComparison.OrdinalIgnoreCase) || !drive.IsReady ||
                        (drive.DriveType != DriveType.Removable && drive.DriveType != DriveType.Fixed))
                        continue;
                    // A sources\boot.wim marks the boot medium. The first writable match in
                    // DriveInfo order wins.
                    if (File.Exists(Path.Combine(drive.RootDirectory.FullName, "sources", "boot.wim")) &&
                        IsWritableMedium(drive.RootDirectory.FullName))
                        return drive.RootDirectory.FullName;
                }
                catch
                {
                    // An unreadable drive while enumerating - skip it
                }
            }

            return null;
        }

        // Ready, not X:, not a CD-ROM or RAM drive, and a probe file can be written
        private static bool IsWritableMedium(string root)
        {
            // X: is refused before DriveInfo, so it never qualifies whatever type it reports.
            if (string.IsNullOrEmpty(root) || root.StartsWith("X:", StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                var di = new DriveInfo(root);
                if (!di.IsReady || di.DriveType == DriveType.CDRom || di.DriveType == DriveType.Ram)
                    return false;
                // The random name keeps the probe from touching existing files on the medium.
                string probe = Path.Combine(root, ".oo" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
