using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// Windows calls for volumes, mount points and registry hives.
    /// </summary>
    public static class NativeMethods
    {
        private const int MaxPath = 260;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetVolumeNameForVolumeMountPointW")]
        private static extern bool GetVolumeNameForVolumeMountPointW(string lpszVolumeMountPoint, StringBuilder lpszVolumeName, int cchBufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DeleteVolumeMountPointW(string lpszVolumeMountPoint);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetVolumeMountPointW(string lpszVolumeMountPoint, string lpszVolumeName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathNamesForVolumeNameW(string lpszVolumeName, char[] lpszVolumePathNames, int cchBufferLength, out int lpcchReturnLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstVolumeW(StringBuilder lpszVolumeName, int cchBufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextVolumeW(IntPtr hFindVolume, StringBuilder lpszVolumeName, int cchBufferLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindVolumeClose(IntPtr hFindVolume);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegLoadKeyW")]
        internal static extern int RegLoadKey(IntPtr hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegUnLoadKeyW")]
        internal static extern int RegUnLoadKey(IntPtr hKey, string lpSubKey);

        [DllImport("ntdll.dll")]
        private static extern int RtlAdjustPrivilege(int privilege, bool enable, bool currentThread, out bool wasEnabled);

        internal static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));

        /// <summary>The volume name ("\\?\Volume{GUID}\") mounted at the mount point ("D:\"), or null when none is.</summary>
        public static string? GetVolumeNameForVolumeMountPoint(string mountPoint)
        {
            StringBuilder volumeName = new StringBuilder(MaxPath);
            return GetVolumeNameForVolumeMountPointW(mountPoint, volumeName, volumeName.Capacity) ? volumeName.ToString() : null;
        }

        /// <summary>The drive letters ("D:\") of the volume ("\\?\Volume{GUID}\").</summary>
        public static IEnumerable<string> GetDriveLettersOfVolume(string volume)
        {
            char[] buffer = new char[MaxPath * 4];
            if (!GetVolumePathNamesForVolumeNameW(volume, buffer, buffer.Length, out int length))
            {
                yield break;
            }

            foreach (string path in new string(buffer, 0, Math.Max(0, length)).Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                if (path.Length == 3 && path[1] == ':')
                {
                    yield return path;
                }
            }
        }

        /// <summary>The names ("\\?\Volume{GUID}\") of all volumes of the system.</summary>
        internal static List<string> EnumerateVolumes()
        {
            List<string> volumes = new List<string>();
            StringBuilder name = new StringBuilder(MaxPath);
            IntPtr find = FindFirstVolumeW(name, name.Capacity);
            if (find == new IntPtr(-1))
            {
                return volumes;
            }

            try
            {
                do
                {
                    volumes.Add(name.ToString());
                }
                while (FindNextVolumeW(find, name, name.Capacity));
            }
            finally
            {
                FindVolumeClose(find);
            }

            return volumes;
        }

        /// <summary>Enables the backup and restore privileges that loading a registry hive requires.</summary>
        internal static void EnableHivePrivileges()
        {
            const int SeBackupPrivilege = 17;
            const int SeRestorePrivilege = 18;
            RtlAdjustPrivilege(SeBackupPrivilege, true, false, out _);
            RtlAdjustPrivilege(SeRestorePrivilege, true, false, out _);
        }
    }
}
