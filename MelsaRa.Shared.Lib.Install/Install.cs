using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Install;

/// <summary>
/// Hands the exchange of a running single-file EXE over to an external process.
/// </summary>
public static class Install
{
    /// <summary>
    /// Starts the staged package as the exchange helper (<see cref="SingleFileUpdate.TryRunAsUpdater"/>): once this
    /// process has ended, it replaces <paramref name="executablePath"/> by itself and, if asked, starts it again.
    /// </summary>
    /// <param name="packagePath">The staged and verified package - the new EXE.</param>
    /// <param name="executablePath">The EXE to replace.</param>
    /// <param name="restart">Whether the helper starts the exchanged EXE.</param>
    /// <param name="restartArguments">The command line of the restarted EXE; <c>null</c> for none.</param>
    /// <returns><c>true</c> if the helper runs (this process has to exit now); otherwise, <c>false</c>.</returns>
    public static bool StartSingleFileExchange(string packagePath, string executablePath, bool restart, string? restartArguments)
    {
        try
        {
            ProcessStartInfo start = new ProcessStartInfo(packagePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
            };
            start.ArgumentList.Add(SingleFileUpdate.ExchangeArgument);
            start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            start.ArgumentList.Add(executablePath);
            start.ArgumentList.Add(restart ? "1" : "0");
            if (restartArguments != null)
                start.ArgumentList.Add(restartArguments);

            using Process? process = Process.Start(start);
            return process != null;
        }
        catch (Exception exception)
        {
            Internals.Log?.Error("Install: the exchange helper {0} could not be started: {1}", packagePath, exception.Message);
            return false;
        }
    }
}


/// <summary>
/// The exchange helper's side: a start as <c>package --single-file-exchange pid target restart [arguments]</c>.
/// </summary>
public static class SingleFileUpdate
{
    internal const string ExchangeArgument = "--single-file-exchange";

    private const string BackupSuffix = ".old";
    private const int Attempts = 20;
    private static readonly TimeSpan ExitWait = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Recognises a start as exchange helper and does the exchange: waits for the updated process to end, moves its
    /// EXE aside (<c>.old</c>), copies this EXE in its place and starts it if asked; a failed copy puts the old EXE back.
    /// </summary>
    /// <param name="args">The command line.</param>
    /// <returns><c>true</c> when this start was the helper (the host returns from its entry point); otherwise, <c>false</c>.</returns>
    public static bool TryRunAsUpdater(string[] args)
    {
        if (args == null || args.Length < 4 || args[0] != ExchangeArgument)
            return false;

        string? package = Environment.ProcessPath;
        string target = args[2];
        Internals.Log?.Info("SingleFileUpdate: exchanging {0} for {1}", target, package);

        if (int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out int processId))
            WaitForExit(processId);

        if (package != null && !Exchange(package, target))
            Internals.Log?.Error("SingleFileUpdate: {0} could not be exchanged - the installed version stays", target);

        if (args[3] == "1")
        {
            try
            {
                using Process? restarted = Process.Start(new ProcessStartInfo(target, args.Length > 4 ? args[4] : string.Empty)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(target) ?? string.Empty,
                });
            }
            catch (Exception exception)
            {
                Internals.Log?.Error("SingleFileUpdate: {0} could not be restarted: {1}", target, exception.Message);
            }
        }
        return true;
    }

    /// <summary>
    /// Removes what an exchange leaves behind: the moved-aside EXE.
    /// </summary>
    /// <param name="executablePath">The exchanged EXE; <c>null</c> for the running one.</param>
    /// <param name="backupPath">The moved-aside EXE; <c>null</c> for <paramref name="executablePath"/> with <c>.old</c>.</param>
    public static void CleanUpAfterUpdate(string? executablePath, string? backupPath)
    {
        executablePath ??= Environment.ProcessPath;
        backupPath ??= executablePath == null ? null : executablePath + BackupSuffix;
        try
        {
            if (backupPath != null && File.Exists(backupPath))
            {
                File.Delete(backupPath);
                Internals.Log?.Debug("SingleFileUpdate: {0} removed", backupPath);
            }
        }
        catch (Exception exception)
        {
            Internals.Log?.Debug("SingleFileUpdate: {0} could not be removed: {1}", backupPath, exception.Message);
        }
    }

    private static void WaitForExit(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            if (!process.WaitForExit(ExitWait))
                Internals.Log?.Warning("SingleFileUpdate: process {0} is still running", processId);
        }
        catch (ArgumentException)
        {
            // already ended
        }
    }

    private static bool Exchange(string package, string target)
    {
        string backup = target + BackupSuffix;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(target, backup, true);
                try
                {
                    File.Copy(package, target, false);
                }
                catch
                {
                    File.Move(backup, target, true);
                    throw;
                }
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (attempt == Attempts)
                {
                    Internals.Log?.Error("SingleFileUpdate: {0}", exception.Message);
                    return false;
                }
                Thread.Sleep(RetryDelay); // the ended process or a scanner may still hold the file
            }
        }
    }
}
