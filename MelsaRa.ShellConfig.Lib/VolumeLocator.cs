using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// Finds the volumes of the partitions present here by the identity Windows records for a partition in MountedDevices:
    /// MBR disk signature and partition offset, or the GPT partition GUID.
    /// </summary>
    public static class VolumeLocator
    {
        private const uint OpenExisting = 3;
        private const uint ShareReadWrite = 3;
        private const uint IoctlDiskGetPartitionInfoEx = 0x00070048;
        private const uint IoctlDiskGetDriveLayoutEx = 0x00070050;
        private const uint IoctlVolumeGetVolumeDiskExtents = 0x00560000;
        private const int PartitionStyleMbr = 0;
        private const int PartitionStyleGpt = 1;

        /// <summary>Partition identity → volume name ("\\?\Volume{GUID}\", the form the mount-point calls take).</summary>
        public static Dictionary<string, string> GetVolumesByPartitionIdentity(Action<string>? log)
        {
            Dictionary<string, string> volumes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (string volume in NativeMethods.EnumerateVolumes())
            {
                try
                {
                    string? identity = IdentityOf(volume);
                    if (identity == null)
                    {
                        log?.Invoke(volume + ": not a partition of a basic disk");
                        continue;
                    }

                    volumes[identity] = volume;
                    log?.Invoke(volume + ": " + identity);
                }
                catch (Exception ex)
                {
                    log?.Invoke(volume + ": " + ex.Message);
                }
            }

            return volumes;
        }

        internal static string MbrIdentity(uint diskSignature, long partitionOffset) => $"MBR:{diskSignature:X8}:{partitionOffset}";

        internal static string GptIdentity(Guid partitionId) => "GPT:" + partitionId.ToString("B").ToUpperInvariant();

        private static string? IdentityOf(string volume)
        {
            using SafeFileHandle handle = Open(volume.TrimEnd('\\'));
            byte[] partition = Query(handle, IoctlDiskGetPartitionInfoEx, 144);

            int style = BitConverter.ToInt32(partition, 0);
            long offset = BitConverter.ToInt64(partition, 8);
            if (style == PartitionStyleGpt)
            {
                return GptIdentity(new Guid(partition.AsSpan(48, 16)));
            }

            if (style != PartitionStyleMbr)
            {
                return null;
            }

            // The MBR signature belongs to the disk the volume lies on.
            byte[] extents = Query(handle, IoctlVolumeGetVolumeDiskExtents, 32);
            uint diskNumber = BitConverter.ToUInt32(extents, 8);
            using SafeFileHandle disk = Open(@"\\.\PhysicalDrive" + diskNumber);
            byte[] layout = Query(disk, IoctlDiskGetDriveLayoutEx, 64 * 1024);
            return MbrIdentity(BitConverter.ToUInt32(layout, 8), offset);
        }

        private static SafeFileHandle Open(string device)
        {
            SafeFileHandle handle = NativeMethods.CreateFileW(device, 0, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), device);
            }

            return handle;
        }

        private static byte[] Query(SafeFileHandle handle, uint controlCode, int size)
        {
            byte[] buffer = new byte[size];
            if (!NativeMethods.DeviceIoControl(handle, controlCode, IntPtr.Zero, 0, buffer, buffer.Length, out _, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return buffer;
        }
    }
}
