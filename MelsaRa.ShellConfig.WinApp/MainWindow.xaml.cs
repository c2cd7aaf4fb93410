/*
 * Runs the machine configuration on a background thread, shows one status row per area, and
 * finally hands control to a desktop or shell program. Each area (drivers, BitLocker, partitions,
 * target Windows, network, screen) is a Lib.Base object on App. ScanAndEvaluate stores that row's
 * Evaluate method as the area's _onFinished, then scans the area and lets it apply automatic
 * settings. Each Evaluate method posts its status update to the UI thread through
 * Dispatcher.BeginInvoke. RunConfiguration repeats the scans while any area reports a change, then
 * logs a summary and puts back the drive letters recorded by the target Windows. Buttons rescan
 * single areas, and a desktop that exits is restarted, or the PC is rebooted, as DesktopExitPolicy
 * decides.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MelsaRa.ShellConfig.WinApp.UI.Support;

namespace MelsaRa.ShellConfig.WinApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Thread started in Window_Loaded so that RunConfiguration, with its scans and driver
        /// loading, does not block the UI thread.
        /// </summary>
        Thread evaluateThread;

        /// <summary>
        /// Widest title width reported so far. SetActualWithOfTitle only ever raises it, so all
        /// status rows line up on the widest title.
        /// </summary>
        double CurrentActualWidth;

        /// <summary>
        /// Decides in Button_Click whether the button hands over to the desktop or shell (true) or
        /// only closes this window (false). It is set by the constructor.
        /// </summary>
        private bool firstCall = true;

        /// <summary>
        /// Set by the constructor to the most recently constructed window.
        /// </summary>
        public static MainWindow Instance { get; private set; }

        /// <summary>
        /// The desktop process from the latest StartDesktop call. It is static because the static
        /// exit handler starts a new one in its place.
        /// </summary>
        public static Process? DesktopProcess = null;

        /// <summary>
        /// One policy object for the whole process, so what it tracks about earlier exits carries
        /// over from one desktop restart to the next. Its MaxRestarts and Window also feed the log
        /// message written before a PC restart.
        /// </summary>
        private static readonly Lib.DesktopExitPolicy desktopExitPolicy = new Lib.DesktopExitPolicy();

        /// <summary>
        /// Path given to the last StartDesktop call. The exit handler reuses it to start the same
        /// executable again.
        /// </summary>
        static string desktopPathStarted;

        /// <summary>
        /// WinInet import. It returns whether the system reports an internet connection, writes the
        /// connection flags, and fills lpszConnectionName up to dwNameLen characters. dwReserved is
        /// passed as 0.
        /// </summary>
        [DllImport("WinInet.dll", CharSet = CharSet.Auto)]
        public static extern bool InternetGetConnectedStateEx(
            [MarshalAs(UnmanagedType.U4)] out int lpdwFlags,
            StringBuilder? lpszConnectionName,
            [MarshalAs(UnmanagedType.U4)] int dwNameLen,
            [MarshalAs(UnmanagedType.U4)] int dwReserved);

        /// <summary>
        /// Returns the WinInet result unchanged. connectionName gets whatever the API wrote into
        /// the buffer, and the buffer's text is empty if the API wrote nothing.
        /// </summary>
        public static bool IsConnectedToInternet(out int connectionType, out string connectionName)
        {
            StringBuilder? pszNetName = null;
            const int nameLen = 1024;

            // The buffer capacity must equal the length passed to the API, so the API never writes
            // past the buffer.
            pszNetName = new StringBuilder(nameLen);
            bool ret = MainWindow.InternetGetConnectedStateEx(out connectionType, pszNetName, nameLen, 0);
            connectionName = pszNetName.ToString();
            return ret;
        }

        /// <summary>
        /// The row's outcome is chosen in order. No installation gives Error with an action to load
        /// storage drivers. A null PreferredWindows gives the "more than one found" Warning.
        /// Otherwise the row is OK and the target root is set.
        /// </summary>
        public void EvaluateTarget()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (App.targetSystem.WindowsList.Count == 0)
                {
                    TargetOSStatusControl.Text = Properties.Resources.NoWindowsFound;
                    TargetOSStatusControl.Status = StatusEnum.Error;
                    TargetOSStatusControl.ActionText = Properties.Resources.Driver_LoadStorage;
                    return;
                }

                // The storage-driver action is offered only when no installation was found, so it
                // is cleared on every other outcome.
                TargetOSStatusControl.ActionText = null;

                Lib.TargetSystem.WindowsSystem? windows = App.targetSystem.PreferredWindows;
                if (windows == null)
                {
                    TargetOSStatusControl.Text = Properties.Resources.MoreThanOneWindowsFound;
                    TargetOSStatusControl.Status = StatusEnum.Warning;
                    return;
                }

                TargetOSStatusControl.Text = $"{Properties.Resources.WindowsFound} {windows.Title} ({windows.Fullpath})";
                TargetOSStatusControl.Status = StatusEnum.OK;
                // This runs inside the posted lambda, so the target root changes only when the
                // dispatcher processes the update, not when EvaluateTarget returns.
                App.targetSystem.SetTargetRoot(windows.Fullpath);
            });
        }

        /// <summary>
        /// Checks run in order and the first match wins. With no adapters the row suggests loading
        /// network drivers. An internet connection reported by WinInet means OK. An adapter with an
        /// IP address but no internet gives the second warning. Anything else means no network.
        /// </summary>
        public void EvaluateNetwork()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (App.network.NetworkDevices.Count == 0)
                {
                    NetworkStatusControl.Text = Properties.Resources.NoNetworkDevices;
                    NetworkStatusControl.Status = StatusEnum.Warning;
                    NetworkStatusControl.ActionText = Properties.Resources.Driver_LoadNetwork;
                    return;
                }

                NetworkStatusControl.ActionText = null;

                // The connection type and name are not used; only the boolean result picks the row
                // state.
                if (IsConnectedToInternet(out int connectionType, out string connectionName))
                {
                    NetworkStatusControl.Text = Properties.Resources.NetworkAndInternetOK;
                    NetworkStatusControl.Status = StatusEnum.OK;
                    return;
                }

                // Adapters with no Configuration are skipped. An adapter only counts once it has
                // at least one IP address.
                if (App.network.NetworkDevices.Any(device => device.Configuration != null && device.Configuration.IPAddress.Any()))
                {
                    NetworkStatusControl.Text = Properties.Resources.NetworkAndNoInternet;
                    NetworkStatusControl.Status = StatusEnum.Warning;
                    return;
                }

                NetworkStatusControl.Text = Properties.Resources.NoNetwork;
                NetworkStatusControl.Status = StatusEnum.Warning;
            });
        }

        /// <summary>
        /// Counts devices across all PnP classes whose Driver is null. For example, two classes
        /// with one driverless device each show "DevicesWithoutDrivers 2" as a Warning, and zero
        /// shows OK.
        /// </summary>
        private void EvaluateDrivers()
        {
            Dispatcher.BeginInvoke(() =>
            {
                int withoutDriver = App.driverLoader.PnPClassNames_Device.SelectMany(entry => entry.Value).Count(device => device.Driver == null);
                DriverStatusControl.Text = withoutDriver == 0 ? Properties.Resources.AllDriversFound : $"{Properties.Resources.DevicesWithoutDrivers} {withoutDriver}";
                DriverStatusControl.Status = withoutDriver == 0 ? StatusEnum.OK : StatusEnum.Warning;
            });
        }

        /// <summary>
        /// No drives is treated as OK. Otherwise the recovery key IDs of all drives are joined with
        /// ", ". A drive with a null EncryptableVolume compares as not equal to 2u, so it never
        /// raises the Warning.
        /// </summary>
        private void EvaluateBitLocker()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (App.bitLocker.Drives.Count == 0)
                {
                    BitLockerStatusControl.Text = Properties.Resources.NoBitLockerDrivesFound;
                    BitLockerStatusControl.Status = StatusEnum.OK;
                    return;
                }

                BitLockerStatusControl.Text = $"{Properties.Resources.BitLockerDrivesFound} {String.Join(", ", App.bitLocker.Drives.SelectMany(drive => drive.RecoveryKeyIds))}";
                // 2: protection status unknown, the volume is locked
                BitLockerStatusControl.Status = App.bitLocker.Drives.Any(drive => drive.EncryptableVolume?.ProtectionStatus == 2u) ? StatusEnum.Warning : StatusEnum.OK;
            });
        }

        /// <summary>
        /// Partitions with no Partition object or an empty letter are dropped. The row is always
        /// OK, and its text is empty when no letters exist.
        /// </summary>
        private void EvaluateDrives()
        {
            Dispatcher.BeginInvoke(() =>
            {
                DrivesStatusControl.Text = String.Join(", ", App.partition.Partitions.Select(entry => entry.Partition?.DriveLetter).Where(letter => !String.IsNullOrEmpty(letter)));
                DrivesStatusControl.Status = StatusEnum.OK;
            });
        }

        /// <summary>
        /// Only two states exist: the optimal screen settings are in place (OK), or better ones are
        /// available (Warning).
        /// </summary>
        private void EvaluateScreen()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (App.screen.OptimalSettings)
                {
                    ScreenStatusControl.Text = Properties.Resources.OptimalScreenConfig;
                    ScreenStatusControl.Status = StatusEnum.OK;
                    return;
                }

                ScreenStatusControl.Text = Properties.Resources.OptimalScreenConfigAvailable;
                ScreenStatusControl.Status = StatusEnum.Warning;
            });
        }

        // Scans one configuration area and applies its automatic settings; returns true when the configuration changed.
        private bool ScanAndEvaluate(Lib.Base configBase, Lib.Base.OnFinished? onFinished)
        {
            // Stays false when Scan or Automate throws, so a failing area never forces another
            // configuration pass.
            bool changed = false;
            string name = configBase.GetType().Name;
            try
            {
                // Stored before Scan runs, replacing any callback left by an earlier call on the
                // same area.
                configBase._onFinished = onFinished;
                configBase.Scan();
                changed = configBase.Automate();
                Shared.Lib.Base.Logging.Internals.Log?.Info(name + ": scanned" + (changed ? ", configuration changed" : string.Empty));
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Error($"{name}: {ex.GetType().Name}: {ex.Message}");
                Shared.Lib.Base.Logging.Internals.Log?.Error(ex);

                // In automatic mode the error is only logged, so the unattended run never waits on
                // a dialog. Otherwise Dispatcher.Invoke shows the message on the UI thread and
                // blocks the scanning thread until it is closed.
                if (!App.AutomaticMode)
                {
                    Dispatcher.Invoke(() => System.Windows.MessageBox.Show(ex.Message, configBase.GetType().ToString()));
                }
            }
            return changed;
        }

        /// <summary>
        /// Stores the flag before InitializeComponent and registers the window as Instance
        /// afterwards, once the named status controls exist.
        /// </summary>
        public MainWindow(bool _firstCall)
        {
            firstCall = _firstCall;
            InitializeComponent();

            Instance = this;
        }

        private void TargetOS_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal, so the lines below run only after the user has closed it.
            new UI.Dialogs.TargetOSDialog().ShowDialog();

            // The choice decides the drive letters: put them back as RunConfiguration does, then show the target.
            if (FixupDriveLetters())
            {
                // Runs synchronously on the UI thread, unlike the passes in RunConfiguration. The
                // target is rescanned only when letters moved; otherwise the row is just
                // refreshed.
                ScanAndEvaluate(App.targetSystem, EvaluateTarget);
            }
            else
            {
                EvaluateTarget();
            }
            // Partitions are rescanned in both branches, because the chosen target may have moved
            // letters.
            ScanAndEvaluate(App.partition, EvaluateDrives);
        }

        private void Network_Click(object sender, RoutedEventArgs e)
        {
            new UI.Dialogs.NetworkDialog().ShowDialog();
            // Rescans whatever the dialog result was, so the row reflects any settings changed
            // inside it.
            ScanAndEvaluate(App.network, EvaluateNetwork);
        }

        private void Screen_Click(object sender, RoutedEventArgs e)
        {
            new UI.Dialogs.ScreenDialog().ShowDialog();
            // Rescans after the modal dialog closes, whatever its result.
            ScanAndEvaluate(App.screen, EvaluateScreen);
        }

        // The pages rescan their area themselves, and the row follows through the area's _onFinished.
        private void Driver_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(Properties.Resources.Driver_Title, Properties.Resources.Driver_Explanation, new DriverManager());
        }

        private void BitLocker_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(Properties.Resources.BitLocker_Title, Properties.Resources.BitLocker_Text, new BitLockerWindow());
        }

        private void Drives_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(Properties.Resources.Drives, Properties.Resources.Drives_Text, new DrivesWindow());
        }

        /// <summary>
        /// Builds a modal owner-centred window: the explanation is docked at the top and the page,
        /// added last, fills the rest of the DockPanel. The call blocks until that window closes.
        /// </summary>
        private void ShowPage(string title, string text, UIElement page)
        {
            DockPanel panel = new DockPanel { Margin = new Thickness(12) };
            TextBlock explanation = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(explanation, Dock.Top);
            panel.Children.Add(explanation);
            panel.Children.Add(page);
            new Window { Title = title, Content = panel, Owner = this, Width = 640, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
        }

        private void TargetOS_Action(object sender, RoutedEventArgs e)
        {
            // Partitions are scanned before the target system, so installations on disks that
            // appear after the drivers load can be found.
            LoadDriversForPurpose(() =>
            {
                ScanAndEvaluate(App.partition, EvaluateDrives);
                ScanAndEvaluate(App.targetSystem, EvaluateTarget);
            });
        }

        private void Network_Action(object sender, RoutedEventArgs e)
        {
            LoadDriversForPurpose(() => ScanAndEvaluate(App.network, EvaluateNetwork));
        }

        /// <summary>
        /// Lets the user pick an .inf file and loads every driver in its folder on a background
        /// thread. It then runs the rescan on that same thread and posts the result message to the
        /// UI. A cancelled file dialog does nothing.
        /// </summary>
        private void LoadDriversForPurpose(Action rescan)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new()
            {
                Title = Properties.Resources.Driver_ChooseInf,
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = ".inf",
                Filter = "INF (.inf)|*.inf",
                InitialDirectory = "x:\\"
            };

            if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // Only the folder is used. Picking "x:\drv\net.inf" loads from "x:\drv", so every .inf
            // there is a candidate, not just the chosen file.
            string? folder = Path.GetDirectoryName(openFileDialog.FileName);
            Shared.Lib.Base.Logging.Internals.Log?.Info("Loading the drivers in '" + folder + "' on request");

            // IsBackground keeps this thread from holding the process open if the application
            // shuts down while drivers are loading.
            new Thread(() =>
            {
                Lib.DriverLoader.LoadResult result = Lib.DriverLoader.LoadDriversFrom(folder, false, false);
                // The rescan runs before the message is built, so the row updates are queued ahead
                // of the message box.
                rescan();

                // Installed 3 of Found 5 formats Driver_Loaded with 3, 5 and the folder. Installed
                // 0 uses Driver_NoneLoaded with only the folder.
                string message = result.Installed > 0
                    ? string.Format(Properties.Resources.Driver_Loaded, result.Installed, result.Found, folder)
                    : string.Format(Properties.Resources.Driver_NoneLoaded, folder);

                Dispatcher.BeginInvoke(() => System.Windows.MessageBox.Show(this, message, Properties.Resources.Driver_Title));
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Called with each row's title width. Widths 80, 120 and then 100 leave every row at 120,
        /// and the third call changes nothing.
        /// </summary>
        public void SetActualWithOfTitle(double actualWidth)
        {
            if (actualWidth > CurrentActualWidth)
            {
                CurrentActualWidth = actualWidth;
                DriverStatusControl.SetTitleWidth(actualWidth);
                BitLockerStatusControl.SetTitleWidth(actualWidth);
                DrivesStatusControl.SetTitleWidth(actualWidth);
                TargetOSStatusControl.SetTitleWidth(actualWidth);
                NetworkStatusControl.SetTitleWidth(actualWidth);
                ScreenStatusControl.SetTitleWidth(actualWidth);
            }

        }

        // Hand over to the desktop, or start it if there is none.
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string desktopPath = @"x:\Program Files\OOBC\OODesktop.exe";
            string shellPath = @"x:\Program Files\OOBC\OOBlueConShell.exe";

            // A window opened with firstCall false never hands over; closing it is all the button
            // does.
            if (!firstCall)
            {
                Close();
                return;
            }


            // The plan depends only on which of the two executables exist on disk.
            Lib.HandOver.Plan plan = Lib.HandOver.Decide(File.Exists(desktopPath), File.Exists(shellPath));

            // The watchdog is disarmed before any program starts or the window closes.
            if (plan.KeepRunning)
            {
                App.DisarmWatchdog();
            }

            if (plan.StartDesktop)
            {
                StartDesktop(desktopPath);
            }

            if (plan.StartShell)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Info("Starting shell: " + shellPath);
                Process.Start(shellPath);
            }

            // KeepRunning closes only this window. Otherwise there was nothing to hand over to,
            // and the whole application shuts down.
            if (plan.KeepRunning)
            {
                Close();
            }
            else
            {
                Shared.Lib.Base.Logging.Internals.Log?.Info("No desktop or shell to hand over to - configuration finished, exiting.");
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Calls Win32Shutdown through WMI on every Win32_OperatingSystem instance.
        /// EnablePrivileges lets the call use the shutdown privilege it requires.
        /// </summary>
        static void Restart()
        {
            ManagementClass manageClass = new ManagementClass("Win32_OperatingSystem");
            manageClass.Get();
            manageClass.Scope.Options.EnablePrivileges = true;
            ManagementBaseObject mboShutdownParams =
                     manageClass.GetMethodParameters("Win32Shutdown");

            // Flags = 6: forced reboot.
            mboShutdownParams["Flags"] = "6";
            // Reserved is passed as 0 for the Win32Shutdown call.
            mboShutdownParams["Reserved"] = "0";
            foreach (ManagementObject manageObj in manageClass.GetInstances())
            {
                manageObj.InvokeMethod("Win32Shutdown",
                                    mboShutdownParams, null);
            }
        }

        /// <summary>
        /// Creates a new Process on every call, and also records the path and the process object
        /// for the exit handler.
        /// </summary>
        private static void StartDesktop(string desktopPath)
        {
            Shared.Lib.Base.Logging.Internals.Log?.Info("Starting desktop: " + desktopPath);
            desktopPathStarted = desktopPath;
            DesktopProcess = new Process();
            DesktopProcess.StartInfo.FileName = desktopPath;
            DesktopProcess.Exited += DesktopProcess_Exited;
            // Without EnableRaisingEvents the Exited handler is never raised. The handler is
            // attached before Start so an early exit is not missed.
            DesktopProcess.EnableRaisingEvents = true;
            DesktopProcess.Start();
        }

        /// <summary>
        /// Raised on a thread-pool thread, not the UI thread. If sender is not a Process the exit
        /// code is -1. The policy receives the exit code and the current UTC time.
        /// </summary>
        private static void DesktopProcess_Exited(object? sender, EventArgs e)
        {
            int exitCode = (sender as Process)?.ExitCode ?? -1;
            DateTime now = DateTime.UtcNow;

            var action = desktopExitPolicy.OnExit(exitCode, now);

            if (action == Lib.DesktopExitPolicy.Action.ShuttingDown)
            {
                // The desktop is shutting the PC down or restarting it itself, so the window leaves it alone.
                Shared.Lib.Base.Logging.Internals.Log?.Info("The desktop is shutting the PC down or restarting it.");
                return;
            }

            if (action == Lib.DesktopExitPolicy.Action.RestartDesktop)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Warning($"The desktop ended unexpectedly (exit code {exitCode}); starting it again.");
                // Restarts the executable recorded by the previous StartDesktop call, which also
                // replaces DesktopProcess.
                StartDesktop(desktopPathStarted);
            }
            else
            {
                // The desktop keeps exiting, so once the restart budget is used up the PC is restarted.
                Shared.Lib.Base.Logging.Internals.Log?.Error($"The desktop ended {desktopExitPolicy.MaxRestarts} times within {desktopExitPolicy.Window.TotalSeconds:0} seconds (last exit code {exitCode}); restarting the PC.");
                Restart();
            }
        }

        /// <summary>
        /// Reboots straight away with the forced flags, without asking for confirmation.
        /// </summary>
        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            Restart();
        }

        // Puts the drive letters recorded by the target Windows back on the partitions they belong to.
        //
        // Returns true when letters were changed, so the caller re-reads the installations.
        private bool FixupDriveLetters()
        {
            // Without a preferred installation there is no set of recorded letters to apply, so
            // nothing changes.
            Lib.TargetSystem.WindowsSystem? windows = App.targetSystem.PreferredWindows;
            if (windows == null)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Info($"FixupDriveLetters: skipped, {App.targetSystem.WindowsList.Count} Windows installations found and none is marked as the target.");
                return false; // no installation to take the partitions from
            }

            Shared.Lib.Base.Logging.Internals.Log?.Info($"FixupDriveLetters: target {windows.Fullpath} ({App.targetSystem.WindowsList.Count} installation(s) found)");

            // Maps each partition identity to its volume name, so a recorded letter can be matched
            // to the volume now present.
            Dictionary<string, string> volumeByIdentity = Lib.VolumeLocator.GetVolumesByPartitionIdentity(message => Shared.Lib.Base.Logging.Internals.Log?.Debug("FixupDriveLetters: " + message));
            Shared.Lib.Base.Logging.Internals.Log?.Info($"FixupDriveLetters: {volumeByIdentity.Count} partition volume(s) identified");

            // Every letter the target declares for a non-virtual device, with a trailing backslash
            // and compared case-insensitively. The extra-letter cleanup below never removes one of
            // these.
            HashSet<string> assignedLetters = windows.MountedDevices
                .Where(device => device.Type != Lib.TargetSystem.MountedDevice.DeviceType.VirtualDisk && !String.IsNullOrEmpty(device.MountPoint))
                .Select(device => device.MountPoint + "\\")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            bool changed = false;
            string? ownLetter = null;
            // Root of the application folder, for example "X:\". If GetPathRoot throws, ownLetter
            // stays null and only the own-letter checks are skipped.
            try { ownLetter = Path.GetPathRoot(AppContext.BaseDirectory); } catch { }
            foreach (Lib.TargetSystem.MountedDevice device in windows.MountedDevices)
            {
                if (device.Type == Lib.TargetSystem.MountedDevice.DeviceType.VirtualDisk || device.MountPoint == null || device.MountPoint == "" || device.MountPoint == "X:")
                {
                    continue; // only physical-disk partitions, never the RAM disk this shell runs from
                }

                // The mount-point APIs expect a trailing backslash, so "D:" becomes "D:\".
                string wanted = device.MountPoint + "\\";
                if (ownLetter != null && String.Equals(wanted, ownLetter, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // never move the letter this shell runs from
                }
                if (!volumeByIdentity.TryGetValue(device.PartitionIdentity, out string? volume))
                {
                    Shared.Lib.Base.Logging.Internals.Log?.Info($"FixupDriveLetters: {wanted} belongs to a partition that is not present here ({device.PartitionIdentity}); skipped.");
                    continue; // partition not present here
                }

                // The volume that currently holds the letter, or null when the letter is free.
                string? owner = Lib.NativeMethods.GetVolumeNameForVolumeMountPoint(wanted);
                // A letter already on the right volume is left as it is and does not count as a
                // change.
                if (!String.Equals(owner, volume, StringComparison.OrdinalIgnoreCase))
                {
                    // A letter can belong to only one volume, so the current owner must release it
                    // before it can be reassigned.
                    if (owner != null && !Lib.NativeMethods.DeleteVolumeMountPointW(wanted))
                    {
                        // A letter the OS cannot release is left alone.
                        Shared.Lib.Base.Logging.Internals.Log?.Warning($"FixupDriveLetters: releasing {wanted} failed (error {Marshal.GetLastWin32Error()}); leaving it as it is.");
                        continue;
                    }
                    if (!Lib.NativeMethods.SetVolumeMountPointW(wanted, volume))
                    {
                        int setError = Marshal.GetLastWin32Error();
                        Shared.Lib.Base.Logging.Internals.Log?.Error($"FixupDriveLetters: assigning {wanted} to {volume} failed (error {setError}).");
                        // A freed letter that cannot be given to a new volume is more damaging than the stale one: put the letter back
                        // on the volume it came from, so the partition keeps a usable name.
                        if (owner != null && !Lib.NativeMethods.SetVolumeMountPointW(wanted, owner))
                        {
                            Shared.Lib.Base.Logging.Internals.Log?.Error($"FixupDriveLetters: restoring {wanted} to {owner} failed as well (error {Marshal.GetLastWin32Error()}). The drive letter is now unassigned.");
                        }
                        continue;
                    }
                    // Set only after a successful assignment. Removing extra letters below does
                    // not set it.
                    changed = true;
                    Shared.Lib.Base.Logging.Internals.Log?.Info($"FixupDriveLetters: {wanted} -> {volume}");

                    // A volume may carry more than one letter; the declared one is there now, every other letter
                    // still sitting on it is a second, stale assignment.
                    foreach (string extra in Lib.NativeMethods.GetDriveLettersOfVolume(volume))
                    {
                        // Keeps the letter just assigned, any letter the target declares for
                        // another partition, and X:.
                        if (String.Equals(extra, wanted, StringComparison.OrdinalIgnoreCase) || assignedLetters.Contains(extra) || String.Equals(extra, "X:\\", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (ownLetter != null && String.Equals(extra, ownLetter, StringComparison.OrdinalIgnoreCase))
                        {
                            continue; // see above: the shell's own letter stays put even if the volume also claims it
                        }
                        // A failed release is only logged; the loop continues with the next
                        // letter.
                        if (Lib.NativeMethods.DeleteVolumeMountPointW(extra))
                        {
                            Shared.Lib.Base.Logging.Internals.Log?.Info($"FixupDriveLetters: released {extra}, previously also assigned to {volume}");
                        }
                        else
                        {
                            Shared.Lib.Base.Logging.Internals.Log?.Warning($"FixupDriveLetters: releasing the extra letter {extra} of {volume} failed (error {Marshal.GetLastWin32Error()}).");
                        }
                    }
                }
            }

            // True when at least one letter moved. Callers then rescan the target system so
            // installation paths match the new letters.
            return changed;
        }

        // Summary of what the configuration found: which devices came up without their driver (keyboard, mouse),
        // which Windows installations were found, and the network and screen state.
        private static void LogConfigurationSummary()
        {
            // Without a logger the device collections are not walked at all.
            if (Shared.Lib.Base.Logging.Internals.Log == null)
            {
                return;
            }
            try
            {
                // Total devices across all classes, as opposed to the number of classes logged
                // next to it.
                int deviceCount = App.driverLoader.PnPClassNames_Device.Sum(entry => entry.Value.Count);
                int deviceCountWithoutDriver = App.driverLoader.PnPClassNames_Device.SelectMany(entry => entry.Value).Count(device => device.Driver == null);
                Shared.Lib.Base.Logging.Internals.Log.Info($"Devices: {deviceCount} in {App.driverLoader.PnPClassNames_Device.Count} classes, {deviceCountWithoutDriver} without a driver");

                // Each input class is listed by name. A class absent from the dictionary is logged
                // as "none" rather than skipped.
                foreach (string className in new[] { "Keyboard", "Mouse", "HIDClass" })
                {
                    if (App.driverLoader.PnPClassNames_Device.TryGetValue(className, out List<Lib.DriverLoader.Device>? inputDevices) == false)
                    {
                        Shared.Lib.Base.Logging.Internals.Log.Info($"Input devices [{className}]: none");
                        continue;
                    }
                    Shared.Lib.Base.Logging.Internals.Log.Info($"Input devices [{className}]: {inputDevices.Count}: " + String.Join("; ", inputDevices.Select(device => device.Name + " (" + (device.Driver == null ? "NO DRIVER" : device.Driver.Status) + ")")));
                }

                // At most 40 driverless devices are listed. With 55 the log shows 40 lines and
                // then "... and 15 more".
                foreach (Lib.DriverLoader.Device device in App.driverLoader.PnPClassNames_Device.SelectMany(entry => entry.Value).Where(device => device.Driver == null).Take(40))
                {
                    // Shows the first hardware ID and falls back to the device ID when the device
                    // has none.
                    Shared.Lib.Base.Logging.Internals.Log.Info($"  No driver: [{device.Class}] {device.Name} ({device.HardwareIDs.FirstOrDefault() ?? device.DeviceId})");
                }
                if (deviceCountWithoutDriver > 40)
                {
                    Shared.Lib.Base.Logging.Internals.Log.Info($"  ... and {deviceCountWithoutDriver - 40} more without a driver");
                }

                Shared.Lib.Base.Logging.Internals.Log.Info($"Windows installations found: {App.targetSystem.WindowsList.Count}");
                foreach (Lib.TargetSystem.WindowsSystem windows in App.targetSystem.WindowsList)
                {
                    Shared.Lib.Base.Logging.Internals.Log.Info($"  {windows.Title} build {windows.Build} {windows.Edition} at {windows.Fullpath}, {windows.MountedDevices.Count} mounted device(s)");
                }

                Shared.Lib.Base.Logging.Internals.Log.Info($"Network devices: {App.network.NetworkDevices.Count}");
                Shared.Lib.Base.Logging.Internals.Log.Info($"Screen: optimal settings = {App.screen.OptimalSettings}");
            }
            catch (Exception ex)
            {
                // A summary failure is logged only at Debug level, and the configuration goes on.
                Shared.Lib.Base.Logging.Internals.Log.Debug("Configuration summary could not be assembled: " + ex.Message);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Activate();
            // Focus starts on the next button, which is the one Button_Click handles.
            NextButton.Focus();

            // The thread is not a background thread, so it keeps the process alive until the
            // configuration finishes.
            evaluateThread = new Thread(() =>
            {
                if (RunConfiguration())
                {
                    if (App.AutomaticMode)
                    {
                        // Hands over automatically only when the configuration succeeded and
                        // automatic mode is on. RunConfiguration can switch that mode on through
                        // the marker file. Button_Click runs on the UI thread with null arguments.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            Button_Click(null, null);
                        }));
                    }
                }
            });

            evaluateThread.Start();
        }



        public bool RunConfiguration()
        {
            // Set before any scan, so installations with no readable title get the localized text.
            Lib.TargetSystem.WindowsSystem.UnknownTitle = Properties.Resources.UnknownOS;

            try
            {
                bool repeatNeeded = false;

                // Drivers are scanned first, so later areas see devices whose drivers were just
                // loaded. Partitions come before the target system.
                int tries = 3;
                int pass = 0;
                do
                {
                    Shared.Lib.Base.Logging.Internals.Log?.Info($"Configuration pass {++pass} of at most 3 starting");
                    // The non-short-circuit | makes every area scan even after one reports a
                    // change. If drivers change in pass 1, a second pass runs; the loop stops once
                    // a pass changes nothing or after 3 passes.
                    repeatNeeded = ScanAndEvaluate(App.driverLoader, EvaluateDrivers) | repeatNeeded;

                    repeatNeeded = ScanAndEvaluate(App.bitLocker, EvaluateBitLocker) | repeatNeeded;

                    repeatNeeded = ScanAndEvaluate(App.partition, EvaluateDrives) | repeatNeeded;
                    repeatNeeded = ScanAndEvaluate(App.targetSystem, EvaluateTarget) | repeatNeeded;
                    repeatNeeded = ScanAndEvaluate(App.network, EvaluateNetwork) | repeatNeeded;
                    repeatNeeded = ScanAndEvaluate(App.screen, EvaluateScreen) | repeatNeeded;
                    tries--;
                }
                while (repeatNeeded && tries > 0);

                // Logged once, after the last pass, so it shows the final state.
                LogConfigurationSummary();

                // The logs are copied before any drive letters are moved.
                Support.BootMediumLogs.Copy("after the configuration passes");

                // Letters are put back only after all passes, then the target and partition rows
                // are refreshed to match.
                if (FixupDriveLetters())
                {
                    ScanAndEvaluate(App.targetSystem, EvaluateTarget);
                }
                ScanAndEvaluate(App.partition, EvaluateDrives);

                // Automatic mode is switched on by a marker file on any drive.
                if (App.IsBlueConImage)
                {
                    // The marker file is looked for at the root of every drive, and the first
                    // match enables automatic mode. File.Exists returns false for drives that are
                    // not ready, so those drives are passed over.
                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                    {
                        if (File.Exists(Path.Combine(drive.Name, "OOBTD_AUTOMATIC")))
                        {
                            App.AutomaticMode = true;
                            break;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Error(ex);

                if (!App.AutomaticMode)
                {
                    Dispatcher.Invoke(() => System.Windows.MessageBox.Show(ex.Message));
                }

                // Returning false prevents the automatic hand-over in Window_Loaded.
                return false;
            }
        }

    }
}
