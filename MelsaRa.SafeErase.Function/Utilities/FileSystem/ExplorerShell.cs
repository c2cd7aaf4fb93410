using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Utilities.FileSystem
{
    /// <summary>
    /// The Windows shell (explorer.exe) of the signed-in user.
    /// </summary>
    public interface IExplorerShell
    {
        /// <summary>
        /// Whether this process runs elevated; then the shell is started with the user's token.
        /// </summary>
        bool IsElevated { get; }

        /// <summary>
        /// Waits until the taskbar is there; false when it is not there in time.
        /// </summary>
        bool WaitForTaskbar(TimeSpan timeout);

        void Start();
    }

    /// <summary>
    /// What became of File Explorer while the image cache was erased.
    /// </summary>
    public enum ExplorerRestartResult
    {
        NotLockedByExplorer,
        NoInteractiveUser,
        Declined,
        Restarted,
        NotClosed
    }

    public sealed class ExplorerShell : IExplorerShell
    {
        private const string TaskbarClass = "Shell_TrayWnd";

        public static ExplorerShell Instance { get; } = new();

        private ExplorerShell()
        {
        }

        public bool IsElevated => UnelevatedProcess.IsCurrentProcessElevated;

        public bool WaitForTaskbar(TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (FindWindow(TaskbarClass, null) == IntPtr.Zero)
            {
                if (stopwatch.Elapsed >= timeout)
                {
                    return false;
                }
                Thread.Sleep(250);
            }
            return true;
        }

        public void Start()
        {
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            if (IsElevated)
            {
                UnelevatedProcess.Start(explorer);
            }
            else
            {
                using var process = Process.Start(new ProcessStartInfo(explorer) { UseShellExecute = true });
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
    }
}
