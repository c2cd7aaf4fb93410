namespace MelsaRa.ShellConfig.WinApp.UI.Dialogs
{
    using MelsaRa.Shared.Lib.Base.Logging;
    using Logging = MelsaRa.Shared.Lib.Base.Logging;
    using MelsaRa.ShellConfig.Lib;
    using MelsaRa.ShellConfig.WinApp.Configuration;
    using MelsaRa.ShellConfig.WinApp.Support;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Windows;

    /// <summary>
    /// Interaction logic for PleaseWaitDialog.xaml
    /// </summary>
    public partial class PleaseWaitDialog : Window
    {
        private static readonly TimeSpan WpeinitTimeout = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan BootDriverTimeout = TimeSpan.FromMinutes(3);
        private readonly Action _whileWaiting;
        private readonly bool _runWpeinit;

        // 0 = still waiting for wpeinit.exe, 1 = everything done (set atomically so the exit
        // event handler and the timeout path can never both run the follow-up steps)
        private int _finished = 0;

        private Thread wpeinitThread;
        private Process wpeinitProcess;

        public PleaseWaitDialog(Action whileWaiting = null, bool runWpeinit = true)
        {
            _whileWaiting = whileWaiting;
            _runWpeinit = runWpeinit;
            InitializeComponent();

            if (!string.IsNullOrEmpty(Globals.ProductName))
            {
                this.Title = PleaseWaitText.Text = Properties.Resources.BlueConIsStarting
                    .Replace("#BLUECON#", Globals.ProductName);
            }

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Completes the startup: loads the late boot drivers and installs devices Windows PE did not
        /// detect itself, then copies the boot medium logs and runs the optional "while waiting"
        /// action. Does nothing once it has already completed.
        /// </summary>
        /// <param name="installPendingDevices">True to detect and install devices that are still pending.</param>
        private void Finish(bool installPendingDevices)
        {
            if (Interlocked.Exchange(ref _finished, 1) != 0)
            {
                return;
            }

            try
            {
                DriverLoader.LoadBootDrivers(BootDriverTimeout);
            }
            catch (Exception e)
            {
                Logging.Internals.Log?.Error(e);
            }

            if (installPendingDevices)
            {
                try
                {
                    DriverLoader.InstallPendingDevices();
                }
                catch (Exception e)
                {
                    Logging.Internals.Log?.Error(e);
                }
            }

            BootMediumLogs.Copy("after Windows PE initialization");

            if (_whileWaiting != null)
            {
                try
                {
                    _whileWaiting();
                }
                catch (Exception e)
                {
                    Logging.Internals.Log?.Error(e);
                }
            }

            CloseDialogSafely();
        }

        private void CloseDialogSafely()
        {
            // Finish may run on a background thread, so the dialog is closed through the dispatcher there.
            if (this.Dispatcher.CheckAccess())
            {
                this.Close();
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() => this.Close()));
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Start wpeinit.exe process (Windows PE initialization)
            // Wait asynchronously until wpeinit.exe has finished, but only up to WpeinitTimeout, so a
            // hanging wpeinit.exe can never keep the application start-up pending forever
            wpeinitThread = new Thread(() =>
            {
                try
                {
                    bool isPE = Utils.IsWindowsPE();

                    if (!_runWpeinit)
                    {
                        Logging.Internals.Log?.Info("wpeinit.exe already ran in the recovery boot script - not starting it again");
                        Finish(installPendingDevices: true);
                        return;
                    }

                    if (isPE)
                    {
                        Logging.Internals.Log?.Info("Starting wpeinit.exe (Windows PE initialization)");

                        wpeinitProcess = new Process();
                        wpeinitProcess.StartInfo.FileName = Path.Combine(Environment.SystemDirectory, "wpeinit.exe");
                        wpeinitProcess.StartInfo.CreateNoWindow = true;
                        wpeinitProcess.EnableRaisingEvents = true;
                        wpeinitProcess.Exited += WpeinitProcess_Exited;
                        wpeinitProcess.Start();

                        if (!wpeinitProcess.WaitForExit(WpeinitTimeout))
                        {
                            Logging.Internals.Log?.Warning($"wpeinit.exe has not finished after {WpeinitTimeout.TotalSeconds:0} seconds - continuing without waiting for it. Devices or network may be missing.");
                            Finish(installPendingDevices: true);
                        }
                    }
                    else
                    {
                        Logging.Internals.Log?.Info("Not in Windows PE/RE - skipping wpeinit.exe");
                        Finish(installPendingDevices: false);
                    }
                }
                catch (Exception e) when (e is Win32Exception || e is FileNotFoundException || e is InvalidOperationException)
                {
                    Logging.Internals.Log?.Warning($"wpeinit.exe could not be started ({e.GetType().Name}: {e.Message}) - continuing without it. Devices may be missing.");
                    Finish(installPendingDevices: true);
                }
            });
            wpeinitThread.Start();
        }

        private void WpeinitProcess_Exited(object sender, EventArgs e)
        {
            bool succeeded = false;

            try
            {
                int exitCode = wpeinitProcess?.ExitCode ?? -1;
                succeeded = exitCode == 0;

                if (succeeded)
                {
                    Logging.Internals.Log?.Info("wpeinit.exe finished successfully");
                }
                else
                {
                    Logging.Internals.Log?.Warning($"wpeinit.exe finished with exit code {exitCode} - device or network initialization may be incomplete");
                }
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("wpeinit.exe exit code could not be read: " + ex.Message);
            }

            // A failed wpeinit.exe still leaves devices to initialize - install them ourselves
            Finish(installPendingDevices: !succeeded);
        }

    }
}
