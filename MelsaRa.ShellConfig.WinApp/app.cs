/*
 * Starts the WPF recovery-environment configuration app and controls how it launches. Startup sets
 * up logging, configuration and the UI language, exits outside Windows PE, and uses a named mutex
 * so only one instance runs. Inside the image marked by the x:\Program Files\OOBC folder, a later
 * instance signals the first over a named pipe, whose server opens a new main window for each
 * connection, and a license scan gates the run. In automatic mode a background watchdog ends the
 * process after three minutes unless disarmed. Outside that image, automatic mode runs the
 * configuration unattended behind a wait dialog and then shuts down.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Windows.Interop;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShellConfig.Lib;
using MelsaRa.ShellConfig.WinApp.UI.Dialogs;

namespace MelsaRa.ShellConfig.WinApp
{

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The main window of the application.
        /// </summary>
        public MainWindow wnd;

        // ----------------------
        // Control Single Instance
        // ----------------------
        private const string MutexName = "MUTEX_SINGLEINSTANCEANDNAMEDPIPE";
        /// <summary>
        /// Set through the Mutex constructor's out parameter; true only if this process created the
        /// named mutex.
        /// </summary>
        private bool _firstApplicationInstance;
        /// <summary>
        /// Created lazily in IsApplicationFirstInstance and kept in a field so the named mutex
        /// stays held for the process lifetime.
        /// </summary>
        private Mutex _mutexApplication;

        // ---------------------
        // Send options to running instance
        // ---------------------
        private const string PipeName = "PIPE_SINGLEINSTANCEANDNAMEDPIPE";
        /// <summary>
        /// Replaced by a new server after each handled connection; disposing it in OnExit makes a
        /// pending wait end with ObjectDisposedException.
        /// </summary>
        private NamedPipeServerStream _namedPipeServerStream;
        /// <summary>
        /// Serializes window creation when connection callbacks arrive on thread-pool threads.
        /// </summary>
        private readonly object _namedPipeServerThreadLock = new object();

        //Z-Order
        private static readonly IntPtr HWND_TOP = new IntPtr(0);
        /// <summary>
        /// Win32 insert-after values for SetWindowPos: 0 places the window at the top of the
        /// z-order, 1 at the bottom.
        /// </summary>
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);

        /// <summary>
        /// With both flags set, SetWindowPos ignores the X, Y, cx and cy arguments, so only the
        /// z-order changes.
        /// </summary>
        const UInt32 SWP_NOSIZE = 0x0001;
        const UInt32 SWP_NOMOVE = 0x0002;

        /// <summary>
        /// Maps FindWindow with a pointer for the class name, so passing zero matches on the window
        /// caption alone.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        private static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);


        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Receives the placeholder replacement texts built in InitLanguage.
        /// </summary>
        private AppResourceManager AppResourceManager = new AppResourceManager();

        /// <summary>
        /// Shared scan models; the Drives, Partitions and WindowsList collections of three of them
        /// get binding synchronization at startup.
        /// </summary>
        public static Partition partition = new Partition();
        public static BitLocker bitLocker = new BitLocker();
        public static DriverLoader driverLoader = new DriverLoader();
        public static License license = new License();
        public static Network network = new Network();
        public static Pagefile pagefile = new Pagefile();
        public static Screen screen = new Screen();
        public static TargetSystem targetSystem = new TargetSystem();
        /// <summary>
        /// Set from the first command-line argument; it decides between the error dialog and exit
        /// code 1 on crashes, starts the watchdog, and can skip the UI.
        /// </summary>
        public static bool AutomaticMode = false;

        /// <summary>
        /// True when the process runs inside the BlueCon recovery image (the
        /// x:\Program Files\OOBC folder exists).
        /// </summary>
        public static bool IsBlueConImage = false;

        /// <summary>
        /// Wallpaper window shown in the background during the startup.
        /// </summary>
        public static WallpaperHost WallpaperHost = new WallpaperHost();

        /// <summary>
        /// Makes sure the user temp folder exists before other code uses it; a failure to create it
        /// is ignored and startup goes on.
        /// </summary>
        private App()
        {
           string UserTempPath = System.IO.Path.GetTempPath();
           if (!Directory.Exists(UserTempPath))
           {
               try
               {
                   Directory.CreateDirectory(UserTempPath);
               }
               catch
               {
               }
           }
        }

        /// <summary>
        /// Only the first call creates the mutex, with initial ownership; later calls return the
        /// cached flag. If another process already holds the name, the flag is false and startup
        /// exits.
        /// </summary>
        private bool IsApplicationFirstInstance()
        {
            if (_mutexApplication == null)
                _mutexApplication = new Mutex(true, MutexName, out _firstApplicationInstance);

            return _firstApplicationInstance;
        }

        private void NamedPipeServerCreateServer()
        {
            // Inbound, at most one server instance, and asynchronous so waiting for a client does
            // not block the UI thread.
            _namedPipeServerStream = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0);
            _namedPipeServerStream.BeginWaitForConnection(NamedPipeServerConnectionCallback, _namedPipeServerStream);
        }

        /// <summary>
        /// Runs on a pool thread when a second instance connects. The pipe is never read: the
        /// connection itself is the signal to open a new, non-initial MainWindow. The stream is
        /// disposed on every path, and a new server is created unless the server was closed.
        /// </summary>
        private void NamedPipeServerConnectionCallback(IAsyncResult iAsyncResult)
        {
            try
            {
                _namedPipeServerStream?.EndWaitForConnection(iAsyncResult);
                lock (_namedPipeServerThreadLock)
                {
                    // Dispatcher.Invoke moves the work to the UI thread, because WPF windows must
                    // be created and shown on the thread that owns the dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        wnd = new MainWindow(false);
                        wnd.Show();
                        wnd.Activate();
                    });
                }
            }
            catch (ObjectDisposedException) //Closing server
            {
                // Returning skips recreating the server, so shutdown does not start a new
                // listener; the finally block still runs first.
                return;
            }
            catch (Exception)
            {
            }
            finally
            {
                _namedPipeServerStream?.Dispose();
            }

            // The pipe allows only one server instance, so the next listener is created only after
            // the previous stream has been disposed.
            NamedPipeServerCreateServer();
        }

        private void NamedPipeClientSendOptions()
        {
            try
            {
                // Connect waits up to 3000 ms. Any failure, including a timeout, is swallowed, so
                // the second instance still shuts down.
                using (NamedPipeClientStream namedPipeClientStream = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    namedPipeClientStream.Connect(3000);
                    // The payload is an XML-serialized string; the receiving callback does not
                    // read it.
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(String));
                    xmlSerializer.Serialize(namedPipeClientStream, "Test");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Disposing the server ends the pending asynchronous wait, and its callback then returns
        /// without listening again.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                if (_namedPipeServerStream != null)
                    _namedPipeServerStream.Dispose();
            }
            catch
            {
            }

            Support.AppLog.Finish($"exit code {e.ApplicationExitCode}");
            base.OnExit(e);
        }

        /// <summary>
        /// Non-Exception objects are ignored. In automatic mode the process ends with exit code 1,
        /// so an unattended boot is not held up by a dialog; otherwise the message and stack trace
        /// are shown.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
           Exception ex = e.ExceptionObject as Exception;

           if (ex == null)
           {
               return;
           }

           Internals.Log?.Error(ex);

           if (AutomaticMode)
           {
               Support.AppLog.Finish("unhandled exception in automatic mode");
               Environment.Exit(1);
               return;
           }

           _ = MessageBox.Show(ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace);
        }

        /// <summary>
        /// Moves a WPF window to the bottom through its Win32 handle, keeping its position and
        /// size. The handle is zero until the window has been shown, so call this after Show.
        /// </summary>
        public static void SendWpfWindowBack(Window window)
        {
            _ = SetWindowPos(new WindowInteropHelper(window).Handle, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
        }

        /// <summary>
        /// Brings a raw window handle to the top of the z-order without moving or resizing it.
        /// </summary>
        public static void SendWindowFront(IntPtr window)
        {
            _ = SetWindowPos(window, HWND_TOP, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
        }

        private const string BootMediaLanguageFilename = "UILanguage.txt";

        /// <summary>
        /// Reads the language the boot media was created with
        /// (OOSettings\UILanguage.txt in the root of the system drive).
        /// The language of the BlueCon medium takes precedence over it.
        /// </summary>
        private static string ReadBootMediaLanguage()
        {
            try
            {
                // The root comes from the system directory, for example X:\Windows\System32 gives
                // X:\; X:\ is also used if GetPathRoot returns null.
                string systemDriveRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "X:\\";
                string settingsFilename = Path.Combine(systemDriveRoot, "OOSettings", BootMediaLanguageFilename);

                if (!File.Exists(settingsFilename))
                {
                    return null;
                }

                string language = File.ReadAllText(settingsFilename).Trim();

                // An empty or whitespace-only file counts as no language, so the caller falls back
                // to the next source.
                return string.IsNullOrEmpty(language) ? null : language;
            }
            catch
            {
                // Any read error is treated as no language rather than stopping startup.
                return null;
            }
        }

        /// <summary>
        /// Builds the list of languages the resources provide, with en as the fallback. The medium
        /// language is preferred over the boot media language, and ResolveLanguageCode picks the
        /// final code from that list. For example, with no medium language and a boot file holding
        /// de, de is the candidate passed in.
        /// </summary>
        private void InitLanguage()
        {
            IReadOnlyList<string> languages = ResourceLanguageAvailability.GetAvailableLanguageCodes(MelsaRa.ShellConfig.WinApp.Properties.Resources.ResourceManager, ResourceLanguageAvailability.SupportedLanguageCodes, "en");
            string mediumLanguageCode = MelsaRa.ShellConfig.Lib.MediumLanguage.Read();
            string bootMediaLanguage = ReadBootMediaLanguage();
            string resolvedLanguageCode = ResourceLanguageAvailability.ResolveLanguageCode(mediumLanguageCode ?? bootMediaLanguage, languages);

            Internals.Log?.Info($"UI language: {resolvedLanguageCode} (BlueCon medium: {mediumLanguageCode ?? "none"}, startup medium: {bootMediaLanguage ?? "none"}, Windows: {ResourceLanguageAvailability.WindowsDisplayCulture.Name})");
            UICulture.SetCurrentCulture(resolvedLanguageCode);

            // Setup Replacement Values
            AppResourceManager.ReplacementTexts replacementTexts = new AppResourceManager.ReplacementTexts();
            // All replacements must be added before Finish, and Finish must run before the set is
            // handed to the resource manager.
            replacementTexts.AddReplacement("#APPNAME#", Configuration.Globals.ProductName);
            replacementTexts.AddReplacement("#COMPANY#", "Fabrikam");
            replacementTexts.AddReplacement("#HOMEURI#", "https://www.fabrikam.example/");
            replacementTexts.AddReplacement("#PRODUCTNAME#", Configuration.Globals.ProductName);
            replacementTexts.Finish();

            AppResourceManager.SetReplacements(replacementTexts);
        }

        /// <summary>
        /// Order matters: logging and configuration come first so later steps can log and read the
        /// product name, and the language is set before any message box so errors are localized.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Support.AppLog.Initialize();

            Configuration.Globals.Init();

            InitLanguage();

            if (!Utils.IsWindowsPE())
            {
                Internals.Log?.Warning("Not running in Windows PE/RE - this application only configures a recovery environment. Exiting.");
                Support.AppLog.Finish("not running in Windows PE/RE");
                MessageBoxEx.Show(WinApp.Properties.Resources.ErrorNotInWindowsPE, WinApp.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            string[] commandLineArgs = Environment.GetCommandLineArgs();

            // Any first argument containing "auto" in any letter case, such as /AUTO or
            // -automatic, turns on automatic mode.
            if (commandLineArgs.Length > 1 && commandLineArgs[1].Contains("auto", StringComparison.InvariantCultureIgnoreCase))
            {
                AutomaticMode = true;
            }

            // Registered only after the Windows PE check, so failures in earlier steps are not
            // handled here.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            bool blueConImage = Directory.Exists(@"x:\Program Files\OOBC");
            IsBlueConImage = blueConImage;

            Internals.Log?.Info($"Environment: automatic mode = {AutomaticMode}, BlueCon image = {blueConImage}, hosting product = '{Configuration.Globals.ProductName}'");
            LogWindowsPEBuild();
            // Runs before any window exists, so bindings only ever see collections that already
            // have synchronization.
            EnableScanCollectionSynchronization();

            if (blueConImage)
            {
                // Launches the console process only when none is running yet.
                StartSyspectrIfNecessary();
            }

            // Explicit shutdown keeps the app alive while the wait dialog closes and before
            // MainWindow opens, so each exit path below calls Shutdown itself.
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            if (!IsApplicationFirstInstance())
            {
                Internals.Log?.Info("Another instance is already running - handing over to it and exiting.");
                Support.AppLog.Finish("another instance is already running");

                if (blueConImage)
                {
                    // Wakes the first instance so it opens a new window; this is skipped outside
                    // the image, where no server listens.
                    NamedPipeClientSendOptions();
                }

                Shutdown();
                return;
            }

            if (blueConImage)
            {
                // Started only after winning the mutex, so only the first instance listens.
                NamedPipeServerCreateServer();
            }

            if (blueConImage)
            {
                License license = new License();
                // Scans a new License object; without a valid license an error is shown and the
                // app shuts down.
                license.Scan();
                Internals.Log?.Info($"BlueCon license check: licensed = {license.IsLicensed}");

                if (!license.IsLicensed)
                {
                    Internals.Log?.Error("No valid BlueCon license found - exiting.");
                    Support.AppLog.Finish("no valid license");
                    MessageBoxEx.Show(WinApp.Properties.Resources.ErrorInvalidLicence, WinApp.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    Current.Shutdown();
                    return;
                }
            }

            // An empty product name stops the run; the dialog is suppressed in automatic mode so
            // an unattended boot is not blocked.
            if (string.IsNullOrEmpty(MelsaRa.Shared.Lib.Base.Config.Product.ProductName))
            {
                Internals.Log?.Error("No valid product could be determined (the entry assembly carries no product name) - exiting.");
                Support.AppLog.Finish("no valid product");

                if (!AutomaticMode)
                {
                    MessageBoxEx.Show(WinApp.Properties.Resources.NoValidProductFound, WinApp.Properties.Resources.NoValidProductFound_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                Shutdown();
                return;
            }

            // Started only after every early exit; it returns at once unless automatic mode is on.
            StartAutomaticModeWatchdog();

            if (AutomaticMode && !blueConImage)
            {
                // Hosted by another product: configure and end,
                // so the product's own UI comes up next.
                RunUnattended();
                return;
            }

            // Wallpaper in the background during the startup.
            WallpaperHost.Show();
            // Sent to the back so the wait dialog and main window appear above the wallpaper.
            SendWpfWindowBack(WallpaperHost);

            PleaseWaitDialog pleaseWaitDialog = new PleaseWaitDialog(null, true);
            // ShowDialog blocks until the wait dialog closes; no action is passed here.
            pleaseWaitDialog.ShowDialog();

            wnd = new MainWindow(true);
            wnd.Show();
        }

        /// <summary>
        /// Runs the configuration without any UI of its own, then ends so the
        /// product hosting this executable continues in the recovery
        /// environment.
        /// </summary>
        private void RunUnattended()
        {
            Internals.Log?.Info("Unattended run: configuring without showing the configuration window.");

            // The window is created but never shown. RunConfiguration runs as the wait dialog's
            // action, and ShowDialog returns once the dialog closes.
            MainWindow configuration = new MainWindow(true);
            wnd = configuration;

            PleaseWaitDialog pleaseWaitDialog = new PleaseWaitDialog(new Action(() => configuration.RunConfiguration()), false);
            pleaseWaitDialog.ShowDialog();

            Internals.Log?.Info("Configuration finished - exiting so the product can start.");
            Shutdown();
        }

        /// <summary>
        /// Logs the Windows PE build of the recovery image: the build number,
        /// the update revision, the edition and the build label.
        /// </summary>
        private static void LogWindowsPEBuild()
        {
            try
            {
                // A missing key or value logs "?" instead of failing.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string build = key?.GetValue("CurrentBuild")?.ToString() ?? "?";
                    string ubr = key?.GetValue("UBR")?.ToString() ?? "?";
                    string edition = key?.GetValue("EditionID")?.ToString() ?? "?";
                    string label = key?.GetValue("BuildLabEx")?.ToString() ?? "?";

                    Internals.Log?.Info($"Windows PE image: build {build}.{ubr}, edition {edition}, {label}");
                }
            }
            catch (Exception ex)
            {
                // A registry failure is only logged at debug level and does not affect startup.
                Internals.Log?.Debug("The Windows PE build could not be read: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes the ObservableCollections the UI binds to synchronization-enabled,
        /// since the scans write into them from background threads.
        /// </summary>
        private static void EnableScanCollectionSynchronization()
        {
            try
            {
                // All three collections share one lock object, which must be the lock the scans
                // hold while writing; otherwise WPF could read a collection during a change.
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(bitLocker.Drives, ScanCollectionLock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(partition.Partitions, ScanCollectionLock);
                System.Windows.Data.BindingOperations.EnableCollectionSynchronization(targetSystem.WindowsList, ScanCollectionLock);
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("Collection synchronization for data binding could not be enabled: " + ex.Message);
            }
        }

        /// <summary>
        /// A static field initializer, so it is set before any static method of the class runs,
        /// including EnableScanCollectionSynchronization.
        /// </summary>
        private static readonly object ScanCollectionLock = MelsaRa.ShellConfig.Lib.Base.ScanCollectionLock;

        /// <summary>
        /// Marks that this process is expected to keep running, so the
        /// watchdog below no longer terminates it.
        /// </summary>
        public static void DisarmWatchdog()
        {
            _watchdogDisarmed = true;
            Internals.Log?.Debug("Watchdog disarmed: this process is expected to keep running.");
        }

        /// <summary>
        /// volatile so the watchdog thread sees a write made on another thread.
        /// </summary>
        private static volatile bool _watchdogDisarmed = false;
        private static readonly TimeSpan AutomaticModeTimeout = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Terminates the process if it is still running the configuration after
        /// the timeout in automatic mode, so the recovery image can continue
        /// booting.
        /// </summary>
        private void StartAutomaticModeWatchdog()
        {
            if (!AutomaticMode)
            {
                return;
            }

            // Sleeps the full timeout once, then checks the flag a single time. Because the thread
            // is a background thread, it does not keep the process alive after a normal exit.
            Thread watchdogThread = new Thread(() =>
            {
                Thread.Sleep(AutomaticModeTimeout);

                if (_watchdogDisarmed)
                {
                    return;
                }

                Internals.Log?.Error($"Watchdog: still running after {AutomaticModeTimeout.TotalMinutes:0} minutes in automatic mode - terminating so the recovery boot can continue. The last log entry above shows what did not finish.");
                Support.AppLog.Finish("watchdog timeout");
                // Exit code 2 tells a watchdog timeout apart from exit code 1 for an unhandled
                // exception.
                Environment.Exit(2);
            })
            {
                IsBackground = true
            };

            watchdogThread.Start();
        }

        private void StartSyspectrIfNecessary()
        {
            bool bIsAlreadyRunning = false;

            try
            {
                // An error during the lookup leaves the flag false, so a start is still attempted.
                Process[] processes = Process.GetProcessesByName("OOSysConsole", ".");

                if (processes != null)
                {
                    if (processes.Length > 0)
                    {
                        bIsAlreadyRunning = true;
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (!bIsAlreadyRunning)
                {
                    // UseShellExecute starts the executable through the shell; a failed start is
                    // ignored.
                    ProcessStartInfo ProcessInfo = new ProcessStartInfo
                    {
                        FileName = @"x:\program files\oolx\oosysconsole.exe",
                        UseShellExecute = true
                    };

                    Process.Start(ProcessInfo);
                }
            }
            catch
            {
            }
        }
    }
}
