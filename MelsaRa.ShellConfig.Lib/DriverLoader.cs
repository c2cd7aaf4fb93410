using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// The Plug and Play devices and their drivers; loads drivers into the running Windows PE.
    /// </summary>
    public class DriverLoader : Base
    {
        public class Device
        {
            public string Name { get; set; } = string.Empty;

            /// <summary>The Plug and Play class ("Net", "SCSIAdapter" ...).</summary>
            public string Class { get; set; } = string.Empty;

            public string DeviceId { get; set; } = string.Empty;

            public List<string> HardwareIDs { get; set; } = new List<string>();

            /// <summary>The installed driver, null when the device has none.</summary>
            public DriverInfo? Driver { get; set; }
        }

        public class DriverInfo
        {
            public string Description { get; set; } = string.Empty;

            public string Status { get; set; } = string.Empty;
        }

        /// <param name="Installed">INF files loaded.</param>
        /// <param name="Found">INF files found.</param>
        public record LoadResult(int Installed, int Found);

        /// <summary>Plug and Play class → its devices.</summary>
        public Dictionary<string, List<Device>> PnPClassNames_Device { get; } = new Dictionary<string, List<Device>>(StringComparer.OrdinalIgnoreCase);

        // The drivers the image carries for loading at the start: the Drivers folder at the root of the system drive (X:\Drivers).
        private static string BootDriverFolder => Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "X:\\", "Drivers");

        private const int InstallFlagForce = 0x1;

        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool UpdateDriverForPlugAndPlayDevicesW(IntPtr hwndParent, string HardwareId, string FullInfPath, int InstallFlags, out bool bRebootRequired);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNodeW(out uint pdnDevInst, string? pDeviceID, int ulFlags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Reenumerate_DevNode(uint dnDevInst, int ulFlags);

        public override void Scan()
        {
            Dictionary<string, string> drivers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID, Description, DriverProviderName, DriverVersion, InfName FROM Win32_PnPSignedDriver"))
            {
                foreach (ManagementBaseObject driver in searcher.Get())
                {
                    if (driver["DeviceID"] is string deviceId && !string.IsNullOrEmpty(driver["InfName"] as string))
                    {
                        drivers[deviceId] = $"{driver["Description"]} ({driver["DriverProviderName"]} {driver["DriverVersion"]}, {driver["InfName"]})";
                    }
                }
            }

            PnPClassNames_Device.Clear();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, PNPClass, DeviceID, HardwareID, Status FROM Win32_PnPEntity"))
            {
                foreach (ManagementBaseObject entity in searcher.Get())
                {
                    Device device = new Device
                    {
                        DeviceId = entity["DeviceID"] as string ?? string.Empty,
                        Class = entity["PNPClass"] as string ?? "Unknown",
                        HardwareIDs = (entity["HardwareID"] as string[] ?? new string[0]).ToList(),
                    };
                    device.Name = entity["Name"] as string ?? device.DeviceId;

                    if (drivers.TryGetValue(device.DeviceId, out string? description))
                    {
                        device.Driver = new DriverInfo { Description = description, Status = entity["Status"] as string ?? string.Empty };
                    }

                    if (!PnPClassNames_Device.TryGetValue(device.Class, out List<Device>? devices))
                    {
                        PnPClassNames_Device[device.Class] = devices = new List<Device>();
                    }

                    devices.Add(device);
                }
            }

            _onFinished?.Invoke();
        }

        /// <summary>Loads the drivers the image carries in X:\Drivers (with its subfolders), within the timeout.</summary>
        public static void LoadBootDrivers(TimeSpan timeout)
        {
            if (!Directory.Exists(BootDriverFolder))
            {
                Diagnostics.Report(Diagnostics.Severity.Info, nameof(DriverLoader), "No boot drivers: " + BootDriverFolder + " does not exist");
                return;
            }

            LoadResult result = Load(BootDriverFolder, true, DateTime.UtcNow + timeout);
            Diagnostics.Report(Diagnostics.Severity.Info, nameof(DriverLoader), $"Boot drivers: {result.Installed} of {result.Found} loaded from {BootDriverFolder}");
        }

        /// <summary>Has Plug and Play detect the devices again and install the drivers it has for the new ones.</summary>
        public static void InstallPendingDevices()
        {
            const int LocateDevNodeNormal = 0;
            const int ReenumerateSynchronous = 1;

            int result = CM_Locate_DevNodeW(out uint root, null, LocateDevNodeNormal);
            if (result == 0)
            {
                result = CM_Reenumerate_DevNode(root, ReenumerateSynchronous);
            }

            Diagnostics.Report(result == 0 ? Diagnostics.Severity.Info : Diagnostics.Severity.Warning, nameof(DriverLoader), "Device detection " + (result == 0 ? "finished" : "failed, CONFIGRET " + result));
        }

        /// <summary>Loads every INF file of the folder (with its subfolders when <paramref name="recursive"/>); with
        /// <paramref name="detectDevices"/> Plug and Play then detects the devices again.</summary>
        public static LoadResult LoadDriversFrom(string folder, bool recursive, bool detectDevices)
        {
            LoadResult result = Load(folder, recursive, DateTime.MaxValue);
            if (detectDevices)
            {
                InstallPendingDevices();
            }

            return result;
        }

        /// <summary>Installs the INF file's driver on the devices with that hardware ID.</summary>
        public static void UpdateDriver(string hardwareId, string infPath, out bool rebootRequired)
        {
            if (!UpdateDriverForPlugAndPlayDevicesW(IntPtr.Zero, hardwareId, Path.GetFullPath(infPath), InstallFlagForce, out rebootRequired))
            {
                Win32Exception error = new Win32Exception(Marshal.GetLastWin32Error());
                Diagnostics.Report(Diagnostics.Severity.Error, nameof(DriverLoader), $"Driver {infPath} for {hardwareId} not installed: {error.Message}", error);
                return;
            }

            Diagnostics.Report(Diagnostics.Severity.Info, nameof(DriverLoader), $"Driver {infPath} installed for {hardwareId}" + (rebootRequired ? " (restart required)" : string.Empty));
        }

        /// <summary>The name of the device with that hardware ID, else the ID itself.</summary>
        public static string GetFriendlyName(string? hardwareId)
        {
            if (string.IsNullOrEmpty(hardwareId))
            {
                return string.Empty;
            }

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, HardwareID FROM Win32_PnPEntity");
            foreach (ManagementBaseObject entity in searcher.Get())
            {
                if (entity["HardwareID"] is string[] ids && ids.Contains(hardwareId, StringComparer.OrdinalIgnoreCase) && entity["Name"] is string name)
                {
                    return name;
                }
            }

            return hardwareId;
        }

        // drvload.exe, Windows PE's driver loader, for each INF file until the deadline.
        private static LoadResult Load(string folder, bool recursive, DateTime deadlineUtc)
        {
            string[] infFiles = Directory.GetFiles(folder, "*.inf", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            int installed = 0;

            for (int tried = 0; tried < infFiles.Length; tried++)
            {
                string inf = infFiles[tried];
                TimeSpan left = deadlineUtc - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    Diagnostics.Report(Diagnostics.Severity.Warning, nameof(DriverLoader), $"Time is up: {infFiles.Length - tried} driver(s) of {folder} not tried");
                    break;
                }

                using Process drvload = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "drvload.exe"), "\"" + inf + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                })!;

                if (!drvload.WaitForExit(left < TimeSpan.FromMinutes(5) ? left : TimeSpan.FromMinutes(5)))
                {
                    Diagnostics.Report(Diagnostics.Severity.Warning, nameof(DriverLoader), "drvload.exe did not finish for " + inf);
                    continue;
                }

                if (drvload.ExitCode == 0)
                {
                    installed++;
                }
                else
                {
                    Diagnostics.Report(Diagnostics.Severity.Warning, nameof(DriverLoader), $"drvload.exe {inf}: exit code {drvload.ExitCode}");
                }
            }

            return new LoadResult(installed, infFiles.Length);
        }
    }
}
