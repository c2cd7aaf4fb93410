using System;
using System.Collections.Generic;
using System.Management;

namespace MelsaRa.Shared.Lib.WMI;

// Typed wrappers of the classes of root\Microsoft\Windows\Storage (MSFT_Disk, MSFT_Partition, MSFT_Volume,
// MSFT_PartitionToVolume), with the property names mgmtclassgen gives them.
internal static class StorageNamespace
{
    internal const string Path = @"root\Microsoft\Windows\Storage";

    internal static ManagementScope Scope => new(Path);

    internal static IEnumerable<ManagementBaseObject> Instances(string className)
    {
        using var searcher = new ManagementObjectSearcher(Scope, new SelectQuery(className));
        using var results = searcher.Get();

        foreach (ManagementBaseObject instance in results)
            yield return instance;
    }

    internal static ManagementBaseObject Get(ManagementPath path)
    {
        var instance = new ManagementObject(Scope, path, null);
        instance.Get();
        return instance;
    }

    internal static T Value<T>(ManagementBaseObject instance, string name) =>
        instance[name] is { } value ? (T)Convert.ChangeType(value, typeof(T)) : default!;
}

/// <summary>A disk (MSFT_Disk).</summary>
public class Disk
{
    /// <summary>STORAGE_BUS_TYPE.</summary>
    public enum BusTypeValues
    {
        Unknown = 0,
        SCSI = 1,
        ATAPI = 2,
        ATA = 3,
        IEEE1394 = 4,
        SSA = 5,
        Fibre_Channel = 6,
        USB = 7,
        RAID = 8,
        iSCSI = 9,
        SAS = 10,
        SATA = 11,
        SD = 12,
        MMC = 13,
        Virtual = 14,
        FileBackedVirtual = 15,
        Storage_Spaces = 16,
        NVMe = 17,
        Reserved = 18
    }

    private readonly ManagementBaseObject _instance;

    public Disk(ManagementBaseObject instance) => _instance = instance;

    public static IEnumerable<Disk> GetInstances()
    {
        foreach (var instance in StorageNamespace.Instances("MSFT_Disk"))
            yield return new Disk(instance);
    }

    public uint Number => StorageNamespace.Value<uint>(_instance, "Number");
    public uint LogicalSectorSize => StorageNamespace.Value<uint>(_instance, "LogicalSectorSize");
    public bool IsLogicalSectorSizeNull => _instance["LogicalSectorSize"] == null;
    public uint Signature => StorageNamespace.Value<uint>(_instance, "Signature");
    public ulong Size => StorageNamespace.Value<ulong>(_instance, "Size");
    public bool IsBoot => StorageNamespace.Value<bool>(_instance, "IsBoot");
    public bool IsSystem => StorageNamespace.Value<bool>(_instance, "IsSystem");
    public string Manufacturer => (string)_instance["Manufacturer"];
    public string FriendlyName => (string)_instance["FriendlyName"];
    public string Model => (string)_instance["Model"];
    public string SerialNumber => (string)_instance["SerialNumber"];
    public string UniqueId => (string)_instance["UniqueId"];
    public string Guid => (string)_instance["Guid"];
    public string FirmwareVersion => (string)_instance["FirmwareVersion"];
    public BusTypeValues BusType => (BusTypeValues)StorageNamespace.Value<ushort>(_instance, "BusType");
}

/// <summary>A partition (MSFT_Partition).</summary>
public class Partition
{
    private readonly ManagementBaseObject _instance;

    public Partition(ManagementBaseObject instance) => _instance = instance;

    /// <summary>The partition a reference names, as in MSFT_PartitionToVolume.</summary>
    public Partition(ManagementPath path) : this(StorageNamespace.Get(path)) { }

    public static IEnumerable<Partition> GetInstances()
    {
        foreach (var instance in StorageNamespace.Instances("MSFT_Partition"))
            yield return new Partition(instance);
    }

    public uint DiskNumber => StorageNamespace.Value<uint>(_instance, "DiskNumber");
    public uint PartitionNumber => StorageNamespace.Value<uint>(_instance, "PartitionNumber");
    public ulong Offset => StorageNamespace.Value<ulong>(_instance, "Offset");
    public ulong Size => StorageNamespace.Value<ulong>(_instance, "Size");
    public string GptType => (string)_instance["GptType"];
    public ushort MbrType => StorageNamespace.Value<ushort>(_instance, "MbrType");
    public char DriveLetter => StorageNamespace.Value<char>(_instance, "DriveLetter");
    public string[] AccessPaths => (string[])_instance["AccessPaths"];
    public bool IsActive => StorageNamespace.Value<bool>(_instance, "IsActive");
    public bool IsSystem => StorageNamespace.Value<bool>(_instance, "IsSystem");
    public bool IsBoot => StorageNamespace.Value<bool>(_instance, "IsBoot");
}

/// <summary>A volume (MSFT_Volume).</summary>
public class Volume
{
    private readonly ManagementBaseObject _instance;

    public Volume(ManagementBaseObject instance) => _instance = instance;

    /// <summary>The volume a reference names, as in MSFT_PartitionToVolume.</summary>
    public Volume(ManagementPath path) : this(StorageNamespace.Get(path)) { }

    /// <summary>The property Path (renamed as mgmtclassgen does, it would clash with the path of the object).</summary>
    public string Path0 => (string)_instance["Path"];
    public string FileSystem => (string)_instance["FileSystem"];
    public string FileSystemLabel => (string)_instance["FileSystemLabel"];
    public string UniqueId => (string)_instance["UniqueId"];
    public ulong Size => StorageNamespace.Value<ulong>(_instance, "Size");
    public ulong SizeRemaining => StorageNamespace.Value<ulong>(_instance, "SizeRemaining");
}

/// <summary>The association of a partition with its volume (MSFT_PartitionToVolume).</summary>
public class PartitionToVolume
{
    private readonly ManagementBaseObject _instance;

    public PartitionToVolume(ManagementBaseObject instance) => _instance = instance;

    public static IEnumerable<PartitionToVolume> GetInstances()
    {
        foreach (var instance in StorageNamespace.Instances("MSFT_PartitionToVolume"))
            yield return new PartitionToVolume(instance);
    }

    public ManagementPath Partition => new((string)_instance["Partition"]);
    public ManagementPath Volume => new((string)_instance["Volume"]);
}
