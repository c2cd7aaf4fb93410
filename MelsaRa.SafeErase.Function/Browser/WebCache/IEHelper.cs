using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;


namespace MelsaRa.SafeErase.Function.Browser.WebCache;


public class IEHelper
{
    /// <summary>
    /// The leading backslash makes the match start at a directory boundary, so a file merely ending
    /// in "WebCacheV01.dat" under some other folder does not qualify.
    /// </summary>
    private const string WebCacheDatabaseEnding = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
    public static Version RetrieveIEVersion()
    {
        // 0.0 is returned when the key is missing or when any step throws, including a version
        // string that cannot be parsed.
        var ieVersion = new Version(0, 0);

        try
        {
            var ieKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer");

            if (ieKey != null)
            {
                // svcVersion wins and Version is read only when svcVersion is absent. An empty
                // string makes the Version constructor throw, so the catch leaves 0.0.
                string? versionString = (ieKey.GetValue("svcVersion") ?? ieKey.GetValue("Version"))?.ToString() ?? string.Empty;
                ieVersion = new Version(versionString);
            }

            // Are we running a 64-bit OS?
            if (!Environment.Is64BitOperatingSystem)
            {
                return ieVersion;
            }

            // Internet Explorer does installs itself in a different way on 64-bit operating systems
            // Check the loaction of the WOW6432Node registry key
            bool wowNodeExists = (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WoW6432Node\Microsoft\Internet Explorer") != null);
            // The WOW6432Node key is only tested for presence. The version is read again from the
            // same native key, not from the WOW6432Node key.
            if (!wowNodeExists || (ieKey is null))
            {
                return ieVersion;
            }

            string? version = (ieKey.GetValue("svcVersion") ?? ieKey.GetValue("Version"))?.ToString() ?? string.Empty;
            ieVersion = new Version(version);
        }
        catch (Exception)
        {
        }

        return ieVersion;
    }

    public static int DelCookiesFromWebCacheV01(string filename, ServiceInterface._LogFunc logFunc)
    {
        return DeleteTablesFromWebCacheV01(filename, "Cookie", logFunc);
    }

    public static int DelHistoryFromWebCacheV01(string filename, ServiceInterface._LogFunc logFunc)
    {
        return DeleteTablesFromWebCacheV01(filename, "Blob", logFunc);
    }

    public static int DelCacheFromWebCacheV01(string filename, ServiceInterface._LogFunc logFunc)
    {
        return DeleteTablesFromWebCacheV01(filename, "Cache", logFunc);
    }

    public static bool IsWebCacheDatabase(string path)
    {
        // Only drive-qualified absolute paths such as "C:\..." pass. UNC, relative and device
        // paths are rejected before GetFullPath runs.
        if (string.IsNullOrWhiteSpace(path)
            || path.Length < 3
            || !char.IsAsciiLetter(path[0])
            || path[1] != ':'
            || path[2] != '\\')
        {
            return false;
        }

        try
        {
            // GetFullPath resolves ".." segments and forward slashes. A path it would change, such
            // as "C:\a\..\b\...", is rejected instead of being matched on its ending.
            if (!string.Equals(
                System.IO.Path.GetFullPath(path),
                path,
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or NotSupportedException
                or PathTooLongException)
        {
            return false;
        }

        return path.EndsWith(
            WebCacheDatabaseEnding,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes the specified tables from WebCacheV01.dat.
    /// </summary>
    /// <remarks>
    /// WebCacheV01.dat is a live Extensible Storage Engine (ESE) database that dllhost.exe
    /// (COM+ Surrogate) instances may hold open. Processes that hold the file are looked up,
    /// and only those whose executable is dllhost.exe are ended - see <see cref="WebCacheLockers"/>.
    /// 
    /// The CacheTask scheduled task (\Microsoft\Windows\Wininet\CacheTask, via the
    /// Schedule.Service COM object) is paused for the duration of the cleanup and restored afterwards.
    /// </remarks>
    private static int DeleteTablesFromWebCacheV01(
        string filename,
        string tableName,
        ServiceInterface._LogFunc logFunc)
    {
        // Nothing is opened and no process is ended unless the path passes this check. The task is
        // not touched either, and 1 is returned.
        if (!IsWebCacheDatabase(filename))
        {
            logFunc("Not a WebCacheV01.dat, nothing deleted: " + filename);
            return 1;
        }

        // The using declaration releases the task's COM object only after WithCacheTaskPaused has
        // restored its state. A null result is allowed and simply skips the pause.
        using var cacheTask = OpenCacheTask(logFunc);

        return WithCacheTaskPaused(cacheTask, cleanup: () =>
        {
            // Holders are ended only after the task has been stopped and disabled, and the tables
            // are deleted only after that.
            WebCacheLockers.Default.CloseComSurrogates(filename, logFunc);

            return ESENTHelper.DeleteTablesFromDB(filename, tableName, logFunc);
        }, logFunc);
    }

    /// <summary>
    /// Opens the Windows Internet Explorer CacheTask scheduled task (Schedule.Service).
    /// </summary>
    /// <returns>Null if the task does not exist or cannot be accessed.</returns>
    private static ScheduledCacheTask? OpenCacheTask(ServiceInterface._LogFunc logFunc)
    {
        dynamic? scheduler = null;

        try
        {
            // Passing true means an unknown ProgID throws, which the catches below handle, instead
            // of giving CreateInstance a null type.
            scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)!);

            scheduler.Connect();

            dynamic folder = scheduler.GetFolder(@"\Microsoft\Windows\Wininet");

            try
            {
                // The task object now belongs to ScheduledCacheTask. The folder is released in
                // every case, including when GetTask throws.
                return new ScheduledCacheTask(folder.GetTask("CacheTask"));
            }
            finally
            {
                Marshal.ReleaseComObject(folder);
            }
        }
        catch (Exception exception) when (
            exception.HResult == unchecked((int)0x80070002)     // file not found
            || exception.HResult == unchecked((int)0x80070003)) // path not found
        {
            logFunc("CacheTask not found");

            return null;
        }
        catch (Exception exception)
        {
            // Scheduler unavailable or task inaccessible: nothing to pause, the cleanup continues
            logFunc("CacheTask could not be opened: " + exception.Message);

            return null;
        }
        finally
        {
            if (scheduler is not null)
            {
                Marshal.ReleaseComObject(scheduler);
            }
        }
    }

    /// <summary>
    /// Runs cleanup while the CacheTask scheduled task (if any) is stopped and disabled.
    /// </summary>
    /// <remarks>
    /// The task is stopped and disabled first. Afterwards its enabled state is restored in
    /// every case, including failure, and it is started again if it was enabled before.
    /// </remarks>
    internal static int WithCacheTaskPaused(
        ICacheTask? cacheTask,
        Func<int> cleanup,
        ServiceInterface._LogFunc logFunc)
    {
        // With no task, cleanup runs directly and nothing is paused or restored.
        if (cacheTask is null)
        {
            return cleanup();
        }

        bool wasEnabled;

        try
        {
            // The state is captured before anything changes, so the finally can restore exactly
            // this value. If reading fails, nothing has been changed and cleanup does not run.
            wasEnabled = cacheTask.Enabled;
        }
        catch (Exception exception)
        {
            logFunc("CacheTask could not be read: " + exception.Message);

            return 1;
        }

        try
        {
            try
            {
                // End a running instance and keep triggers from starting it again

                cacheTask.Stop();
                cacheTask.Enabled = false;
            }
            catch (Exception exception)
            {
                logFunc("CacheTask could not be ended: " + exception.Message);

                // The finally still runs after this return, so a stop or disable that was only
                // partly applied is reset to wasEnabled.
                return 1;
            }

            return cleanup();
        }
        finally
        {
            // Restore the task's intent (enabled-state) in every case
            try
            {
                cacheTask.Enabled = wasEnabled;

                if (wasEnabled)
                {
                    // The task is started only if it was enabled before, so a task that was
                    // disabled is never run here.
                    cacheTask.Run();
                }
            }
            catch (Exception exception)
            {
                // Restore failures are only logged, so the caller still sees cleanup's result or
                // its exception.
                logFunc($"CacheTask could not be restored (enabled before: {wasEnabled}): {exception.Message}");
            }
        }
    }

    private static void IEClearMyTracksByProcess(int bitFlags, bool checkIfIEIsInstalled = true)
    {
        var PeFileVersion = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "ntdll.dll"));

        try
        {
            // Only ntdll.dll product major 10 together with OS minor version 0 proceeds. Anything
            // else throws, and the catch below logs it.
            if (!(PeFileVersion.ProductMajorPart == 10 && Environment.OSVersion.Version.Minor == 0))
            {
                throw new NotSupportedException("OsNotSupported");
            }
            // These fixed bits are added to every caller's flags.
            bitFlags |= 0x10800000;

            string parameters = "InetCpl.cpl,ClearMyTracksByProcess " + bitFlags.ToString();

            ProcessStartInfo proc = new ProcessStartInfo("RunDll32", parameters)
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = true
            };

            var p = Process.Start(proc);

            // The loop polls with no delay until the dialog is visible or the process exits, and
            // it hides only the first visible match.
            while (p != null && !p.HasExited)
            {
                nint hwnd = FindKnownBrowsingHistoryWindow();

                if (hwnd != IntPtr.Zero && NativeMethods.IsWindowVisible(hwnd))
                {
                    // 0 is SW_HIDE.
                    NativeMethods.ShowWindow(hwnd, 0);
                    break;
                }
            }
            // This waits with no timeout. A null p (nothing started) is skipped.
            p?.WaitForExit();
        }
        catch (Exception ex)
        {
            Helper.LogException(ex);
        }
    }

    private static IntPtr FindKnownBrowsingHistoryWindow()
    {
        // The English caption is tried first, then the German one.
        nint hwnd = NativeMethods.FindWindow(null, SharedGlobals.DeleteBrowsingHistoryWindowCaptionEN);

        if (hwnd != IntPtr.Zero)
        {
            return hwnd;
        }

        return NativeMethods.FindWindow(null, SharedGlobals.DeleteBrowsingHistoryWindowCaptionDE);
    }

    public static void CleanUpIECookies()
    {
        IEClearMyTracksByProcess(2, true);
    }

    public static void CleanUpIETempFiles()
    {
        // 0x00001000 | 8 = 4104.
        IEClearMyTracksByProcess(0x00001000 | 8, true);
    }

    public static void CleanUpIEFormData()
    {
        IEClearMyTracksByProcess(16, true);
    }

    public static void CleanUpIEPasswords(bool checkIfIEIsInstalled = true)
    {
        IEClearMyTracksByProcess(32, checkIfIEIsInstalled);
    }

    public static void CleanUpIEBrowsingHistory()
    {
        // 1 | 128 | 64 = 193.
        IEClearMyTracksByProcess(1 | 128 | 64, true);
    }

    public static void CleanUpIEDownloads()
    {
        var PeFileVersion = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "ntdll.dll"));

        // Major 10 or higher uses 512 and major 6 uses 0x4000. Any other major clears nothing.
        if (PeFileVersion.ProductMajorPart >= 10)
        {
            IEClearMyTracksByProcess(512, true);
            return;
        }

        if (PeFileVersion.ProductMajorPart == 6)
        {
            IEClearMyTracksByProcess(0x00004000, true);
            return;
        }
    }

    /// <summary>
    /// Scheduled task (Task Scheduler COM object) accessed through <see cref="dynamic"/>.
    /// </summary>
    private sealed class ScheduledCacheTask : IEHelper.ICacheTask, IDisposable
    {
        private readonly dynamic _task;

        public ScheduledCacheTask(object task)
        {
            _task = task;
        }

        public bool Enabled
        {
            get => _task.Enabled;
            set => _task.Enabled = value;
        }

        public void Stop()
        {
            _task.Stop(0);
        }

        public void Run()
        {
            // Run may return a running-instance object. It is released at once because only the
            // start matters here.
            object? process = _task.Run(null);

            if (process is not null)
            {
                Marshal.ReleaseComObject(process);
            }
        }

        public void Dispose()
        {
            // After this the task must not be used again.
            Marshal.ReleaseComObject(_task);
        }
    }

    internal interface ICacheTask
    {
        bool Enabled { get; set; }

        void Stop();

        void Run();
    }
}
