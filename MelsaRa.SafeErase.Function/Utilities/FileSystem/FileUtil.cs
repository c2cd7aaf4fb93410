using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MelsaRa.SafeErase.Function.Utilities.FileSystem
{
    /// <summary>
    /// File helpers of the erase.
    /// </summary>
    public static class FileUtil
    {
        /// <summary>
        /// The processes that hold the file open, as the Restart Manager finds them; a process that ended meanwhile or
        /// whose id now belongs to another process is left out.
        /// </summary>
        public static IEnumerable<Process> WhoIsLocking(string path)
        {
            IReadOnlyList<LockingProcess> lockers;
            using (var session = RestartManager.Instance.StartSession())
            {
                session.RegisterFiles([path]);
                lockers = session.GetLockingProcesses();
            }

            var processes = new List<Process>();
            foreach (var locker in lockers)
            {
                try
                {
                    var process = Process.GetProcessById(locker.ProcessId);
                    if (Math.Abs((process.StartTime.ToUniversalTime() - locker.StartTimeUtc).TotalSeconds) > 1)
                    {
                        process.Dispose();
                        continue;
                    }
                    processes.Add(process);
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // the process ended, or it cannot be opened
                }
            }

            return processes;
        }
    }
}
