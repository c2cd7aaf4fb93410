using System;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using MelsaRa.SafeErase.Function.Platform;
using Microsoft.Win32.SafeHandles;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// The physical disks: raw access to their sectors, their partition layout and the properties their devices report.
    /// </summary>
    public static class DiskManagement
    {
        private const string StorageNamespace = @"\\.\root\Microsoft\Windows\Storage";

        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint FileShareReadWrite = 0x3;
        private const uint OpenExisting = 3;

        private const uint IoctlDiskGetLengthInfo = 0x0007405C;
        private const uint IoctlStorageQueryProperty = 0x002D1400;
        private const uint IoctlStorageGetHotplugInfo = 0x002D0C14;

        private const int StorageDeviceProperty = 0;
        private const int StorageDeviceSeekPenaltyProperty = 7;
        private const int PropertyStandardQuery = 0;

        /// <summary>What the device of a disk reports of itself (STORAGE_DEVICE_DESCRIPTOR).</summary>
        public sealed class StorageDeviceProperties
        {
            public string VendorName { get; set; } = string.Empty;
            public string ProductId { get; set; } = string.Empty;
            public string SerialNumber { get; set; } = string.Empty;
            public string Revision { get; set; } = string.Empty;
            public int BusType { get; set; }
            public bool RemovableMedia { get; set; }
        }

        /// <summary>Opens \\.\PhysicalDriveN for writing its sectors, or for reading only; null when it cannot be opened.</summary>
        public static FileStream? OpenPhysicalDrive(uint diskNumber, bool readOnly)
        {
            var handle = Open(diskNumber, readOnly ? GenericRead : GenericRead | GenericWrite);

            if (handle.IsInvalid)
            {
                Internals.Log?.Error($"Disk {diskNumber}: not opened, Win32 error {Marshal.GetLastWin32Error()}");
                handle.Dispose();
                return null;
            }

            return new FileStream(handle, readOnly ? FileAccess.Read : FileAccess.ReadWrite, 0, false);
        }

        /// <summary>Writes the buffer at the offset (a multiple of the sector size); false when the device refuses it.</summary>
        public static bool WriteSectors(FileStream drive, byte[] buffer, long offset)
        {
            try
            {
                drive.Seek(offset, SeekOrigin.Begin);
                drive.Write(buffer, 0, buffer.Length);
                return true;
            }
            catch (IOException ex)
            {
                Internals.Log?.Error(ex, "Writing {0} bytes at offset {1} failed", buffer.Length, offset);
                return false;
            }
        }

        /// <summary>Makes the device write what it holds in its cache.</summary>
        public static void FlushDrive(FileStream drive) => drive.Flush(flushToDisk: true);

        /// <summary>The length of the device behind the handle in bytes.</summary>
        public static long GetDiskLength(FileStream drive) => GetLength(drive.SafeFileHandle);

        /// <summary>The length of the disk in bytes; 0 when it cannot be read.</summary>
        public static long GetDriveSize(int diskNumber)
        {
            // IOCTL_DISK_GET_LENGTH_INFO needs read access
            using var handle = Open((uint)diskNumber, GenericRead);
            try
            {
                return handle.IsInvalid ? 0 : GetLength(handle);
            }
            catch (Win32Exception)
            {
                // e.g. a card reader with no medium
                return 0;
            }
        }

        /// <summary>
        /// Removes the partition table of the disk before it is overwritten, so that Windows lets go of its volumes.
        /// Only the confirmed disk is cleared.
        /// </summary>
        /// <exception cref="InvalidOperationException">The disk with this number is not the confirmed one, or it was not cleared.</exception>
        public static void ClearDisk(uint diskNumber, EraseTargetIdentity confirmed)
        {
            using var searcher = new ManagementObjectSearcher(StorageNamespace, $"SELECT * FROM MSFT_Disk WHERE Number = {diskNumber}");

            foreach (ManagementObject disk in searcher.Get())
            {
                using (disk)
                {
                    var layoutId = Eal.LayoutIdOf(disk["Guid"] as string, disk["Signature"] is { } signature ? Convert.ToUInt32(signature) : 0);

                    if (!confirmed.MatchesDisk(disk["SerialNumber"] as string, Convert.ToInt64(disk["Size"]), disk["UniqueId"] as string, layoutId))
                        throw new InvalidOperationException($"Disk {diskNumber} is not the confirmed disk; it is not cleared.");

                    // a raw disk has no partition table to remove
                    if (Convert.ToUInt16(disk["PartitionStyle"]) == 0)
                        return;

                    using var parameters = disk.GetMethodParameters("Clear");
                    parameters["RemoveData"] = true;
                    parameters["RemoveOEM"] = true;
                    parameters["ZeroOutEntireDisk"] = false;

                    using var result = disk.InvokeMethod("Clear", parameters, null);
                    var returnValue = Convert.ToUInt32(result["ReturnValue"]);

                    if (returnValue != 0)
                        throw new InvalidOperationException($"Disk {diskNumber}: MSFT_Disk.Clear returned {returnValue}.");

                    Internals.Log?.Info($"Disk {diskNumber}: partition table removed before the erase");
                    return;
                }
            }

            throw new InvalidOperationException($"Disk {diskNumber} not found.");
        }

        /// <summary>Deletes the partition at the offset with the size; false when there is none or it was not deleted.</summary>
        public static bool RemovePartition(uint diskNumber, long start, long size)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(StorageNamespace,
                    $"SELECT * FROM MSFT_Partition WHERE DiskNumber = {diskNumber} AND Offset = {start} AND Size = {size}");

                foreach (ManagementObject partition in searcher.Get())
                {
                    using (partition)
                    {
                        using var result = partition.InvokeMethod("DeletePartition", null, null);
                        var returnValue = Convert.ToUInt32(result["ReturnValue"]);

                        if (returnValue == 0)
                            return true;

                        Internals.Log?.Warning($"Disk {diskNumber}: MSFT_Partition.DeletePartition at offset {start} returned {returnValue}");
                        return false;
                    }
                }
            }
            catch (ManagementException ex)
            {
                Internals.Log?.Error(ex, "Disk {0}: the partition at offset {1} was not removed", diskNumber, start);
            }

            return false;
        }

        /// <summary>What the device of the disk reports of itself; null when it cannot be asked.</summary>
        public static StorageDeviceProperties? GetStorageDeviceProperties(int diskNumber)
        {
            var descriptor = QueryProperty((uint)diskNumber, StorageDeviceProperty, 1024);
            if (descriptor == null || descriptor.Length < 36)
                return null;

            return new StorageDeviceProperties
            {
                RemovableMedia = descriptor[10] != 0,
                VendorName = AnsiAt(descriptor, BitConverter.ToInt32(descriptor, 12)),
                ProductId = AnsiAt(descriptor, BitConverter.ToInt32(descriptor, 16)),
                Revision = AnsiAt(descriptor, BitConverter.ToInt32(descriptor, 20)),
                SerialNumber = AnsiAt(descriptor, BitConverter.ToInt32(descriptor, 24)),
                BusType = BitConverter.ToInt32(descriptor, 28)
            };
        }

        /// <summary>Whether the disk is a solid-state drive: one without a seek penalty.</summary>
        public static bool IsSolidStateDrive(int diskNumber)
        {
            // DEVICE_SEEK_PENALTY_DESCRIPTOR: Version, Size, IncursSeekPenalty
            var descriptor = QueryProperty((uint)diskNumber, StorageDeviceSeekPenaltyProperty, 12);
            return descriptor != null && descriptor[8] == 0;
        }

        /// <summary>Whether the device of the disk reports removable media (card readers and the like).</summary>
        public static bool HasRemovableMedia(uint diskNumber) =>
            GetStorageDeviceProperties((int)diskNumber)?.RemovableMedia == true;

        /// <summary>Whether the device or its media may be removed while the system runs.</summary>
        public static bool IsHotplugDevice(uint diskNumber)
        {
            using var handle = Open(diskNumber, 0);
            if (handle.IsInvalid)
                return false;

            // STORAGE_HOTPLUG_INFO: Size, MediaRemovable, MediaHotplug, DeviceHotplug, WriteCacheEnableOverride
            var info = new byte[8];
            if (!DeviceIoControl(handle, IoctlStorageGetHotplugInfo, null, 0, info, info.Length, out _, IntPtr.Zero))
                return false;

            return info[5] != 0 || info[6] != 0;
        }

        internal static SafeFileHandle Open(uint diskNumber, uint access) =>
            CreateFile($"\\\\.\\PhysicalDrive{diskNumber}", access, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);

        private static long GetLength(SafeFileHandle handle)
        {
            var length = new byte[8];
            if (!DeviceIoControl(handle, IoctlDiskGetLengthInfo, null, 0, length, length.Length, out _, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            return BitConverter.ToInt64(length, 0);
        }

        // STORAGE_PROPERTY_QUERY: PropertyId, QueryType, AdditionalParameters
        private static byte[]? QueryProperty(uint diskNumber, int propertyId, int size)
        {
            using var handle = Open(diskNumber, 0);
            if (handle.IsInvalid)
                return null;

            var query = new byte[12];
            BitConverter.GetBytes(propertyId).CopyTo(query, 0);
            BitConverter.GetBytes(PropertyStandardQuery).CopyTo(query, 4);

            var result = new byte[size];
            return DeviceIoControl(handle, IoctlStorageQueryProperty, query, query.Length, result, result.Length, out _, IntPtr.Zero)
                ? result
                : null;
        }

        private static string AnsiAt(byte[] buffer, int offset)
        {
            if (offset <= 0 || offset >= buffer.Length)
                return string.Empty;

            var end = Array.IndexOf(buffer, (byte)0, offset);
            return System.Text.Encoding.ASCII.GetString(buffer, offset, (end < 0 ? buffer.Length : end) - offset).Trim();
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[]? inBuffer, int inBufferSize,
            byte[] outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);
    }
}
