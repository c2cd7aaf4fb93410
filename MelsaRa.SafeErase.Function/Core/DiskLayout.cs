using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// The partition table of a disk as the device holds it (IOCTL_DISK_GET_DRIVE_LAYOUT_EX), and the areas no partition uses.
    /// </summary>
    public sealed class DiskLayout
    {
        private const uint IoctlDiskGetDriveLayoutEx = 0x00070050;

        // DRIVE_LAYOUT_INFORMATION_EX: the partition entries follow the header; PARTITION_INFORMATION_EX has 144 bytes
        private const int FirstEntryOffset = 48;
        private const int EntrySize = 144;

        /// <summary>The areas smaller than this, and their alignment, are not offered.</summary>
        private const long Alignment = 1024 * 1024;

        /// <summary>PARTITION_STYLE.</summary>
        public enum PartitionStyle
        {
            Mbr = 0,
            Gpt = 1,
            Raw = 2
        }

        public PartitionStyle Style { get; }

        /// <summary>Where the partitions may lie (GPT: the usable area of the header), null for the whole disk.</summary>
        public (long Start, long Length)? UsableArea { get; }

        /// <summary>The partitions (offset, length).</summary>
        public IReadOnlyList<(long Start, long Length)> Partitions { get; }

        public DiskLayout(PartitionStyle style, (long Start, long Length)? usableArea, IReadOnlyList<(long Start, long Length)> partitions)
        {
            Style = style;
            UsableArea = usableArea;
            Partitions = partitions;
        }

        /// <summary>The layout of the disk; null when it cannot be read.</summary>
        public static DiskLayout? Read(uint diskNumber)
        {
            using var handle = DiskManagement.Open(diskNumber, 0);
            if (handle.IsInvalid)
                return null;

            var buffer = new byte[FirstEntryOffset + 128 * EntrySize];
            if (!DiskManagement.DeviceIoControl(handle, IoctlDiskGetDriveLayoutEx, null, 0, buffer, buffer.Length, out _, IntPtr.Zero))
            {
                Internals.Log?.Warning($"Disk {diskNumber}: the partition layout was not read");
                return null;
            }

            var style = (PartitionStyle)BitConverter.ToInt32(buffer, 0);
            var count = Math.Min(BitConverter.ToInt32(buffer, 4), 128);

            (long, long)? usableArea = style == PartitionStyle.Gpt
                ? (BitConverter.ToInt64(buffer, 24), BitConverter.ToInt64(buffer, 32))
                : null;

            var partitions = new List<(long, long)>();
            for (int i = 0; i < count; i++)
            {
                var entry = FirstEntryOffset + i * EntrySize;
                var start = BitConverter.ToInt64(buffer, entry + 8);
                var length = BitConverter.ToInt64(buffer, entry + 16);

                // unused MBR entries have no type
                if (length > 0 && (style != PartitionStyle.Mbr || buffer[entry + 32] != 0))
                    partitions.Add((start, length));
            }

            return new DiskLayout(style, usableArea, partitions);
        }

        /// <summary>The areas of the disk that no partition uses (start, size), aligned and of at least 1 MiB.</summary>
        public List<Tuple<long, long>> FreeAreas(long diskSize, int sectorSize)
        {
            var areas = new List<Tuple<long, long>>();

            if (Style == PartitionStyle.Raw)
                return areas;

            var (usableStart, usableLength) = UsableArea ?? (sectorSize, diskSize - sectorSize);
            var usableEnd = Math.Min(usableStart + usableLength, diskSize);
            var position = usableStart;

            foreach (var (start, length) in Partitions.OrderBy(p => p.Start))
            {
                Add(areas, position, Math.Min(start, usableEnd));
                position = Math.Max(position, start + length);
            }

            Add(areas, position, usableEnd);
            return areas;
        }

        private static void Add(List<Tuple<long, long>> areas, long start, long end)
        {
            var alignedStart = (start + Alignment - 1) / Alignment * Alignment;
            var alignedEnd = end / Alignment * Alignment;

            if (alignedEnd - alignedStart >= Alignment)
                areas.Add(Tuple.Create(alignedStart, alignedEnd - alignedStart));
        }
    }
}
