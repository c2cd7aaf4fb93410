using System;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Platform;

/// <summary>
/// The disk, and the partition on it, that the operator confirmed for an erase. Right before anything is written
/// the disk as read then must still be this one.
/// </summary>
public sealed class EraseTargetIdentity
{
    public EraseTargetIdentity(string? diskSerialNumber, long diskSize, long partitionOffset = -1, long partitionSize = 0,
        string? diskUniqueId = null, string? diskLayoutId = null)
    {
        DiskSerialNumber = diskSerialNumber;
        DiskSize = diskSize;
        PartitionOffset = partitionOffset;
        PartitionSize = partitionSize;
        DiskUniqueId = diskUniqueId;
        DiskLayoutId = diskLayoutId;
    }

    public string? DiskSerialNumber { get; }

    /// <summary>The size of the disk in bytes; negative when it is not known, then the size is not compared.</summary>
    public long DiskSize { get; }

    /// <summary>The offset of the partition on the disk; negative for a whole disk.</summary>
    public long PartitionOffset { get; }

    public long PartitionSize { get; }

    public string? DiskUniqueId { get; }

    /// <summary>The GPT disk GUID or MBR signature (Eal.LayoutIdOf).</summary>
    public string? DiskLayoutId { get; }

    public bool HasPartition => PartitionOffset >= 0;

    public static EraseTargetIdentity Of(DriveProperty drive) =>
        new(drive.SerialNumber, drive.Size, diskUniqueId: drive.UniqueId, diskLayoutId: drive.LayoutId);

    public static EraseTargetIdentity Of(DriveProperty drive, RegionProperty region) =>
        new(drive.SerialNumber, drive.Size, region.Start, region.Size, drive.UniqueId, drive.LayoutId);

    /// <summary>The identity of a disk or partition target; null for other targets.</summary>
    public static EraseTargetIdentity? From(EraseTarget target) => target switch
    {
        DiskTarget disk => new EraseTargetIdentity(disk.SerialNumber, disk.Size),
        PartitionTarget partition => new EraseTargetIdentity(partition.SerialNumber, -1, partition.StartCluster, partition.Size),
        _ => null
    };

    /// <summary>The same disk without its layout: after a complete erase the layout is gone.</summary>
    public EraseTargetIdentity WithoutLayout() =>
        new(DiskSerialNumber, DiskSize, PartitionOffset, PartitionSize, DiskUniqueId, null);

    public bool MatchesDisk(DriveProperty? drive) =>
        drive != null && MatchesDisk(drive.SerialNumber, drive.Size, drive.UniqueId, drive.LayoutId);

    /// <summary>
    /// Whether a disk as read now is the confirmed one: the serial number and the size match, and so do the unique id
    /// and the layout where both sides know them.
    /// </summary>
    public bool MatchesDisk(string? serialNumber, long size, string? uniqueId, string? layoutId) =>
        string.Equals(DiskSerialNumber?.Trim() ?? string.Empty, serialNumber?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase)
        && (DiskSize < 0 || DiskSize == size)
        && KnownEqual(DiskUniqueId, uniqueId)
        && KnownEqual(DiskLayoutId, layoutId);

    /// <summary>The partition or free area at the confirmed offset with the confirmed size on the disk as read; null when there is none.</summary>
    public RegionProperty? FindPartition(DriveProperty? drive) =>
        !HasPartition || drive == null
            ? null
            : drive.Regions.FirstOrDefault(region => region.Type is RegionType.Allocated or RegionType.Free
                                                     && region.Start == PartitionOffset && region.Size == PartitionSize);

    private static bool KnownEqual(string? confirmed, string? current) =>
        string.IsNullOrWhiteSpace(confirmed) || string.IsNullOrWhiteSpace(current)
        || string.Equals(confirmed.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
}
