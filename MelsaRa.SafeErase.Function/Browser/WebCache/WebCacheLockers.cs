using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MelsaRa.SafeErase.Function.Browser.WebCache;

/// <summary>
/// Closes the user-mode processes that hold WebCacheV01.dat, the COM surrogates.
/// </summary>
/// <remarks>
/// The processes holding the file are determined with the Restart Manager.
/// dllhost.exe is the host of every out-of-process COM server, so only instances whose
/// executable is dllhost.exe are ended; all other holders are left running.
/// </remarks>
public sealed class WebCacheLockers
{
    /// <summary>
    /// Default works on the real Restart Manager and live processes. The constructor accepts
    /// substitutes.
    /// </summary>
    public static WebCacheLockers Default { get; } = new(RestartManager.Instance, new SystemProcesses());
    internal const string ComSurrogateName = "dllhost";
    /// <summary>
    /// A process that has not exited within 5 s counts as not ended.
    /// </summary>
    private static readonly TimeSpan KillTimeout = TimeSpan.FromSeconds(5);
    private readonly IRestartManager _restartManager;
    private readonly IWebCacheProcesses _processes;

    public WebCacheLockers(IRestartManager restartManager, IWebCacheProcesses processes)
    {
        _restartManager = restartManager ?? throw new ArgumentNullException(nameof(restartManager));
        _processes = processes ?? throw new ArgumentNullException(nameof(processes));
    }

    /// <summary>
    /// Closes the COM surrogates that have <paramref name="file"/> open.
    /// </summary>
    /// <returns>The processes that were closed.</returns>
    public IReadOnlyList<LockingProcess> CloseComSurrogates(string file, ServiceInterface._LogFunc logFunc)
    {
        // Invalid arguments throw here rather than producing an empty result.
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentNullException.ThrowIfNull(logFunc, nameof(logFunc));

        IReadOnlyList<LockingProcess> lockers;

        try
        {
            using IRestartManagerSession session = _restartManager.StartSession();

            session.RegisterFiles([file]);
            lockers = session.GetLockingProcesses();
        }
        catch (Exception exception)
        {
            logFunc("Restart Manager could not determine the processes using " + file + ": " + exception.Message);

            // If the lookup fails, no process is ended and an empty list is returned.
            return [];
        }

        var closed = new List<LockingProcess>();

        foreach (LockingProcess locker in lockers)
        {
            string? processName = _processes.GetName(locker);

            // A process that is gone, has a reused PID, or has an unreadable name is skipped
            // without being ended.
            if (processName is null)
            {
                continue;
            }

            // ProcessName has no ".exe", so it is compared with "dllhost" case-insensitively.
            if (!string.Equals(processName, ComSurrogateName, StringComparison.OrdinalIgnoreCase))
            {
                // Other holders: leave them running
                logFunc($"{file} is in use by {processName} (PID {locker.ProcessId}), not closed");

                continue;
            }

            if (_processes.Kill(locker, KillTimeout))
            {
                logFunc($"Ended {processName} (PID {locker.ProcessId}) using {file}");
                // Only processes confirmed as exited are reported as closed.
                closed.Add(locker);
            }
            else
            {
                logFunc($"Could not end {processName} (PID {locker.ProcessId}) using {file}");
            }
        }

        return closed;
    }

    // Live processes: Process objects are opened per call and released immediately;
    // a pid no longer present or reused by a process with another start time is not used
    private sealed class SystemProcesses : IWebCacheProcesses
    {
        public string? GetName(LockingProcess process)
        {
            try
            {
                using Process? live = Open(process);

                return live?.ProcessName;
            }
            catch
            {
                return null;
            }
        }

        public bool Kill(LockingProcess process, TimeSpan timeout)
        {
            try
            {
                using Process? live = Open(process);

                if (live is null)
                {
                    // A process that has already gone counts as ended.
                    return true;    // already closed
                }

                live.Kill();

                // False after the timeout, even though the process may still exit later.
                return live.WaitForExit(timeout);
            }
            catch
            {
                return false;
            }
        }

        private static Process? Open(LockingProcess process)
        {
            Process? live = null;

            try
            {
                live = Process.GetProcessById(process.ProcessId);

                // PID reuse: a process started at another time is not the one holding the file
                if (Math.Abs((live.StartTime.ToUniversalTime() - process.StartTimeUtc).TotalSeconds) > 1)
                {
                    live.Dispose();

                    return null;
                }

                return live;
            }
            catch (ArgumentException)
            {
                live?.Dispose();

                return null;
            }
        }
    }
}
