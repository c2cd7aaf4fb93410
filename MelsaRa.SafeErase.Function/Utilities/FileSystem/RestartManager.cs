using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Utilities.FileSystem
{
    /// <summary>
    /// A process that holds a file open, as the Restart Manager reports it.
    /// </summary>
    /// <param name="ProcessId">The process id.</param>
    /// <param name="StartTimeUtc">When the process started; with the id it tells the process from a later one with the same id.</param>
    /// <param name="AppName">The name the Restart Manager gives the application.</param>
    /// <param name="IsExplorer">Whether the process is File Explorer (RmExplorer).</param>
    public sealed record LockingProcess(int ProcessId, DateTime StartTimeUtc, string AppName = "", bool IsExplorer = false);

    /// <summary>
    /// The Restart Manager: which processes hold files open, and closing and restarting them.
    /// </summary>
    public interface IRestartManager
    {
        IRestartManagerSession StartSession();
    }

    public interface IRestartManagerSession : IDisposable
    {
        void RegisterFiles(IEnumerable<string> files);

        IReadOnlyList<LockingProcess> GetLockingProcesses();

        /// <summary>
        /// Closes the processes holding the registered files.
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Starts again what <see cref="Shutdown"/> closed.
        /// </summary>
        void Restart();
    }

    /// <summary>
    /// The Windows Restart Manager (rstrtmgr.dll).
    /// </summary>
    public sealed class RestartManager : IRestartManager
    {
        public static RestartManager Instance { get; } = new();

        private RestartManager()
        {
        }

        public IRestartManagerSession StartSession() => new Session();

        private sealed class Session : IRestartManagerSession
        {
            private const int ErrorMoreData = 234;
            private const int RmExplorer = 1000;
            private const int RmForceShutdown = 0x1;
            private readonly uint _handle;
            private bool _disposed;

            internal Session()
            {
                var key = new char[CCH_RM_SESSION_KEY + 1];
                Check(RmStartSession(out _handle, 0, key));
            }

            public void RegisterFiles(IEnumerable<string> files)
            {
                var names = files.ToArray();
                Check(RmRegisterResources(_handle, (uint)names.Length, names, 0, null, 0, null));
            }

            public IReadOnlyList<LockingProcess> GetLockingProcesses()
            {
                uint count = 0;
                RM_PROCESS_INFO[] infos = null;
                int result;
                do
                {
                    uint needed;
                    infos = new RM_PROCESS_INFO[count];
                    result = RmGetList(_handle, out needed, ref count, count == 0 ? null : infos, out _);
                    count = needed;
                }
                while (result == ErrorMoreData);

                Check(result);
                return infos.Take((int)count).Select(info => new LockingProcess(
                    info.Process.dwProcessId,
                    DateTime.FromFileTimeUtc(((long)info.Process.ProcessStartTime.dwHighDateTime << 32) | (uint)info.Process.ProcessStartTime.dwLowDateTime),
                    info.strAppName,
                    info.ApplicationType == RmExplorer)).ToList();
            }

            public void Shutdown() => Check(RmShutdown(_handle, RmForceShutdown, IntPtr.Zero));

            public void Restart() => Check(RmRestart(_handle, 0, IntPtr.Zero));

            public void Dispose()
            {
                if (!_disposed)
                {
                    _disposed = true;
                    RmEndSession(_handle);
                }
            }

            private static void Check(int result)
            {
                if (result != 0)
                {
                    throw new Win32Exception(result);
                }
            }
        }

        private const int CCH_RM_SESSION_KEY = 32;
        private const int CCH_RM_MAX_APP_NAME = 255;
        private const int CCH_RM_MAX_SVC_NAME = 63;

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
            public string strAppName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
            public string strServiceShortName;

            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;

            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, char[] strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps, out uint lpdwRebootReasons);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmShutdown(uint dwSessionHandle, int lActionFlags, IntPtr fnStatus);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmRestart(uint dwSessionHandle, int dwRestartFlags, IntPtr fnStatus);
    }
}
