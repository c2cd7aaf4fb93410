using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// The Windows installations on the drives of this PC and the one the configuration works for (the target).
    /// </summary>
    public class TargetSystem : Base
    {
        public class WindowsSystem
        {
            /// <summary>The title of an installation that names no product.</summary>
            public static string UnknownTitle { private get; set; } = "Unknown";

            public string Title { get; internal set; } = string.Empty;

            /// <summary>The Windows folder ("C:\Windows").</summary>
            public string Fullpath { get; internal set; } = string.Empty;

            public string Build { get; internal set; } = string.Empty;

            public string Edition { get; internal set; } = string.Empty;

            /// <summary>The drive letters and volumes the installation recorded (its MountedDevices).</summary>
            public List<MountedDevice> MountedDevices { get; } = new List<MountedDevice>();

            internal static string TitleOrUnknown(string? productName) => string.IsNullOrWhiteSpace(productName) ? UnknownTitle : productName;
        }

        /// <summary>One value of an installation's MountedDevices key.</summary>
        public class MountedDevice
        {
            public enum DeviceType
            {
                MbrPartition,
                GptPartition,
                VirtualDisk,
                Other,
            }

            public DeviceType Type { get; internal set; }

            /// <summary>The drive letter ("C:"), null for a volume entry without one.</summary>
            public string? MountPoint { get; internal set; }

            /// <summary>The partition identity (see <see cref="VolumeLocator"/>), else the device path recorded.</summary>
            public string PartitionIdentity { get; internal set; } = string.Empty;
        }

        public ObservableCollection<WindowsSystem> WindowsList { get; } = new ObservableCollection<WindowsSystem>();

        /// <summary>The target: the only installation found, else the one chosen with <see cref="SetTargetRoot"/>, else null.</summary>
        public WindowsSystem? PreferredWindows { get; private set; }

        // The chosen installation's volume ("\\?\Volume{GUID}\"): the drive letters, and so the paths, change when they are put back.
        private string? _targetVolume;

        public override void Scan()
        {
            List<WindowsSystem> found = new List<WindowsSystem>();
            string ownWindows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                    {
                        continue;
                    }

                    string windows = Path.Combine(drive.RootDirectory.FullName, "Windows");
                    if (string.Equals(windows, ownWindows, StringComparison.OrdinalIgnoreCase) || !File.Exists(Path.Combine(windows, "System32", "config", "SOFTWARE")))
                    {
                        continue;
                    }

                    found.Add(Read(windows));
                }
                catch (Exception ex)
                {
                    Diagnostics.Report(Diagnostics.Severity.Warning, nameof(TargetSystem), "Drive " + drive.Name + " could not be read: " + ex.Message, ex);
                }
            }

            lock (ScanCollectionLock)
            {
                WindowsList.Clear();
                foreach (WindowsSystem windows in found)
                {
                    WindowsList.Add(windows);
                }
            }

            PreferredWindows = found.Count == 1 ? found[0] : found.FirstOrDefault(windows => _targetVolume != null && string.Equals(NativeMethods.GetVolumeNameForVolumeMountPoint(Path.GetPathRoot(windows.Fullpath)!), _targetVolume, StringComparison.OrdinalIgnoreCase));
            _onFinished?.Invoke();
        }

        /// <summary>Makes the installation in that Windows folder the target.</summary>
        public void SetTargetRoot(string fullpath)
        {
            _targetVolume = NativeMethods.GetVolumeNameForVolumeMountPoint(Path.GetPathRoot(fullpath)!);
            PreferredWindows = WindowsList.FirstOrDefault(windows => string.Equals(windows.Fullpath, fullpath, StringComparison.OrdinalIgnoreCase)) ?? PreferredWindows;
            Diagnostics.Report(Diagnostics.Severity.Info, nameof(TargetSystem), "Target Windows: " + fullpath);
        }

        private static WindowsSystem Read(string windowsFolder)
        {
            WindowsSystem windows = new WindowsSystem { Fullpath = windowsFolder };
            string config = Path.Combine(windowsFolder, "System32", "config");

            WithHive(Path.Combine(config, "SOFTWARE"), software =>
            {
                using RegistryKey? version = software.OpenSubKey(@"Microsoft\Windows NT\CurrentVersion");
                windows.Title = WindowsSystem.TitleOrUnknown(version?.GetValue("ProductName") as string);
                windows.Build = version?.GetValue("CurrentBuild") as string ?? string.Empty;
                windows.Edition = version?.GetValue("EditionID") as string ?? string.Empty;
            });

            WithHive(Path.Combine(config, "SYSTEM"), system =>
            {
                using RegistryKey? mountedDevices = system.OpenSubKey("MountedDevices");
                foreach (string name in mountedDevices?.GetValueNames() ?? Array.Empty<string>())
                {
                    if (mountedDevices!.GetValue(name) is byte[] data)
                    {
                        windows.MountedDevices.Add(ToMountedDevice(name, data));
                    }
                }
            });

            return windows;
        }

        // "\DosDevices\C:" carries a letter, "\??\Volume{GUID}" none. The data is the MBR disk signature and partition
        // offset (12 bytes), "DMIO:ID:" and the GPT partition GUID, or a device path in UTF-16.
        internal static MountedDevice ToMountedDevice(string name, byte[] data)
        {
            MountedDevice device = new MountedDevice();
            if (name.StartsWith(@"\DosDevices\", StringComparison.OrdinalIgnoreCase))
            {
                device.MountPoint = name.Substring(@"\DosDevices\".Length).ToUpperInvariant();
            }

            if (data.Length == 12)
            {
                device.Type = MountedDevice.DeviceType.MbrPartition;
                device.PartitionIdentity = VolumeLocator.MbrIdentity(BitConverter.ToUInt32(data, 0), BitConverter.ToInt64(data, 4));
            }
            else if (data.Length == 24 && Encoding.ASCII.GetString(data, 0, 8) == "DMIO:ID:")
            {
                device.Type = MountedDevice.DeviceType.GptPartition;
                device.PartitionIdentity = VolumeLocator.GptIdentity(new Guid(data.AsSpan(8, 16)));
            }
            else
            {
                string path = Encoding.Unicode.GetString(data).TrimEnd('\0');
                device.Type = path.Contains("Virtual_Disk", StringComparison.OrdinalIgnoreCase) || path.Contains("VHD", StringComparison.OrdinalIgnoreCase)
                    ? MountedDevice.DeviceType.VirtualDisk
                    : MountedDevice.DeviceType.Other;
                device.PartitionIdentity = path;
            }

            return device;
        }

        // Loads a registry hive file of another installation under HKLM for the time of the read.
        private static void WithHive(string hiveFile, Action<RegistryKey> read)
        {
            string name = "OOShellConfig_" + Guid.NewGuid().ToString("N");
            NativeMethods.EnableHivePrivileges();
            int error = NativeMethods.RegLoadKey(NativeMethods.HKEY_LOCAL_MACHINE, name, hiveFile);
            if (error != 0)
            {
                throw new Win32Exception(error, hiveFile);
            }

            try
            {
                using RegistryKey? hive = Registry.LocalMachine.OpenSubKey(name);
                if (hive != null)
                {
                    read(hive);
                }
            }
            finally
            {
                NativeMethods.RegUnLoadKey(NativeMethods.HKEY_LOCAL_MACHINE, name);
            }
        }
    }
}
