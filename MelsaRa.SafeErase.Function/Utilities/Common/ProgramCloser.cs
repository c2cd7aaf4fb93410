using MelsaRa.SafeErase.Function.Utilities.Common;
using System.Diagnostics;

namespace MelsaRa.SafeErase.Function.Utilities.Common;

/// <summary>
/// Shuts down running programs before a task attempts to remove files.
/// </summary>
/// <remarks>
/// Each program is first asked to close its main window; whatever is still running once the
/// timeout has passed is killed.
/// </remarks>
public static class ProgramCloser
{
    /// <summary>The processes currently running in THIS session of the given names.</summary>
    public static IReadOnlyList<string> Running(IEnumerable<string> processNames)
    {
        var running = new List<string>();
        foreach (var name in processNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (IsRunningInThisSession(name)) running.Add(name);
        }
        return running;
    }

    /// <summary>True when at least one process of this name is running in THIS session.</summary>
    public static bool IsRunningInThisSession(string processName)
    {
        var running = InThisSession(processName);
        var any = running.Count > 0;
        running.ForEach(process => process.Dispose());
        return any;
    }

    internal static List<Process> InThisSession(string processName)
    {
        // Only programs of the current session are returned.
        var currentSession = Process.GetCurrentProcess().SessionId;
        var processes = new List<Process>();
        foreach (var process in Process.GetProcessesByName(processName))
        {
            bool sameSession;
            try
            {
                sameSession = process.SessionId == currentSession;
            }
            catch (Exception)
            {
                // The process exited between the enumeration and the query, or the session is
                // not readable to us. Either way there is nothing to close.
                sameSession = false;
            }

            if (sameSession) processes.Add(process);
            else process.Dispose();
        }

        return processes;
    }

    /// <summary>
    /// Asks each program to close, kills what is still running once the timeout passes.
    /// </summary>
    /// <returns>
    /// True when none of the requested programs is still running in this session.
    /// </returns>
    public static bool Close(IEnumerable<string> processNames, TimeSpan timeout)
    {
        var running = processNames
            .SelectMany(InThisSession)
            .ToList();

        try
        {
            foreach (var process in running)
            {
                try { process.CloseMainWindow(); }
                catch (Exception ex) { CommonUtilities.LogException(ex); }
            }

            // ONE deadline for the whole batch rather than one timeout per process, so
            // closing a large user list cannot stall the task for the sum of all of them.
            var deadline = DateTime.UtcNow + timeout;
            foreach (var process in running)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining > TimeSpan.Zero) process.WaitForExit(remaining);
            }

            foreach (var process in running.Where(process => !process.HasExited))
            {
                try
                {
                    process.Kill(entireProcessTree: false);
                    process.WaitForExit(5000);
                }
                catch (Exception ex) { CommonUtilities.LogException(ex); }
            }

            return running.All(process => process.HasExited);
        }
        finally
        {
            running.ForEach(process => process.Dispose());
        }
    }
}
