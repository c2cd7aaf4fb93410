using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands;

/// <summary>
/// Erases files, closing and restarting File Explorer when it alone holds image cache files open.
/// </summary>
/// <remarks>
/// <para>
/// File Explorer keeps its image cache files (thumbcache_*.db, iconcache_*.db) open while it runs,
/// so they cannot be erased until it is closed.
/// </para>
/// <para>
/// File Explorer is only closed after the user agreed, and only when it is the sole process
/// holding the files open. It is started again after the erase.
/// </para>
/// </remarks>
internal sealed class ExplorerRestartForImageCache
{
    /// <summary>
    /// How long to wait for the taskbar after <c>RmRestart</c>.
    /// </summary>
    internal static readonly TimeSpan RestartTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long to wait for the taskbar after starting <c>explorer.exe</c>.
    /// </summary>
    internal static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);

    private readonly IRestartManager _restartManager;
    private readonly IExplorerShell _shell;
    private readonly Func<bool> _askUser;
    private readonly Action<string, bool> _log;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExplorerRestartForImageCache"/> class.
    /// </summary>
    /// <param name="restartManager">The restart manager to use.</param>
    /// <param name="shell">The shell to use.</param>
    /// <param name="askUser">Asks the user whether File Explorer may be restarted.</param>
    /// <param name="log">The log callback, receiving a localized text and whether it reports success.</param>
    internal ExplorerRestartForImageCache(IRestartManager restartManager, IExplorerShell shell, Func<bool> askUser, Action<string, bool> log)
    {
        _restartManager = restartManager;
        _shell = shell;
        _askUser = askUser;
        _log = log;
    }

    /// <summary>
    /// Erases one batch of files, closing File Explorer first if the files are locked by it.
    /// </summary>
    /// <param name="paths">The files to erase.</param>
    /// <param name="canAskUser">Whether a person can answer the question.</param>
    /// <param name="erase">Erases the files.</param>
    /// <returns>The result of the erase.</returns>
    internal ExplorerRestartResult Erase(IReadOnlyCollection<string> paths, bool canAskUser, Action erase)
    {
        // Only image cache files are checked for Explorer locks. Other paths go straight to erase.
        IReadOnlyList<string> locked = ExplorerImageCache.FindFilesLockedOnlyByExplorer(paths.Where(ExplorerImageCache.IsCacheFile), _restartManager);

        if (locked.Count == 0)
        {
            erase();
            return ExplorerRestartResult.NotLockedByExplorer;
        }

        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info($"Image cache: {locked.Count} file(s) in use by File Explorer");

        // Without an interactive user, erase still runs while Explorer keeps the files open.
        if (!canAskUser)
        {
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Image cache: no interactive user, File Explorer is not restarted");
            erase();
            return ExplorerRestartResult.NoInteractiveUser;
        }

        // A declined restart also erases, with Explorer left running.
        if (!_askUser())
        {
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Image cache: the user does not want File Explorer to be restarted");
            erase();
            return ExplorerRestartResult.Declined;
        }

        IRestartManagerSession? session = null;
        bool started = false;
        bool closed = false;

        try
        {
            session = _restartManager.StartSession();
            session.RegisterFiles(locked);

            // This check runs again after registering because the lockers may have changed while
            // the user was being asked. Closing only happens if Explorer is still the sole holder.
            if (ExplorerImageCache.IsLockedOnlyByExplorer(session.GetLockingProcesses()))
            {
                _log(Strings.ClosingFileExplorer, true);
                // This is set before Shutdown, so a Shutdown that throws partway still gets a
                // restart attempt in the finally block, while closed stays false.
                started = true;
                session.Shutdown();
                closed = true;
            }
            else
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Image cache: the files are no longer in use by File Explorer alone, File Explorer is not closed");
            }
        }
        catch (Exception exception)
        {
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(exception, "Image cache: File Explorer could not be closed");
        }

        // Erase runs even if closing failed. The finally block restarts Explorer even when erase
        // throws, and that exception still propagates afterwards.
        try
        {
            erase();
        }
        finally
        {
            if (started && session != null)
            {
                bool restarted = RestartExplorer(session);

                // A failed restart is always reported. A successful restart after a Shutdown that
                // threw logs nothing.
                if (closed || !restarted)
                {
                    _log(restarted ? Strings.FileExplorerRestarted : Strings.FileExplorerNotRestarted, restarted);
                }
            }

            // The session is disposed only after the restart, because RestartExplorer needs it.
            session?.Dispose();
        }

        // NotClosed covers both a changed set of lockers and an exception while closing.
        return closed ? ExplorerRestartResult.Restarted : ExplorerRestartResult.NotClosed;
    }

    /// <summary>
    /// Starts the shell again and waits for the taskbar.
    /// </summary>
    /// <remarks>
    /// When running elevated, <c>RmRestart</c> is not called and <c>explorer.exe</c> is started
    /// through the shell instead. Otherwise <c>RmRestart</c> is tried first, and the shell is only
    /// started when no taskbar appears in time.
    /// </remarks>
    /// <param name="session">The session, for the restart.</param>
    /// <returns>Whether <c>explorer.exe</c> is running again.</returns>
    private bool RestartExplorer(IRestartManagerSession session)
    {
        if (!_shell.IsElevated)
        {
            try
            {
                session.Restart();
            }
            catch (Exception exception)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(exception, "Image cache: RmRestart failed");
            }

            // The wait runs even if Restart threw, so a taskbar that appears anyway counts as
            // success. Otherwise the shell start follows, making the worst case 15 + 15 = 30
            // seconds.
            if (_shell.WaitForTaskbar(RestartTimeout))
            {
                return true;
            }

            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("Image cache: no taskbar after RmRestart, starting explorer.exe");
        }
        else
        {
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Image cache: running elevated, starting explorer.exe with the user's token instead of RmRestart");
        }

        try
        {
            _shell.Start();
        }
        catch (Exception exception)
        {
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(exception, "Image cache: explorer.exe could not be started");
            return false;
        }

        if (_shell.WaitForTaskbar(StartTimeout))
        {
            return true;
        }

        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("Image cache: no taskbar after starting explorer.exe");
        return false;
    }
}
