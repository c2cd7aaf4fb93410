using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Utilities;

// What a physical disk is attached over, for "Wipe all internal disks".
//
// Internal disks are selected by default; every other kind of disk is
// optional and starts out deselected.

public enum DiskConnection
{
    /// <summary>Installed inside the machine.</summary>
    Internal,

    /// <summary>An external disk.</summary>
    External,
    Usb,
    MemoryCard,
    Network,
    Virtual
}

public static class DiskClassification
{
    // STORAGE_BUS_TYPE values the driver reports.
    internal const int BusType1394 = 4;
    internal const int BusTypeFibre = 6;
    internal const int BusTypeUsb = 7;
    internal const int BusTypeIScsi = 9;
    internal const int BusTypeSd = 12;
    internal const int BusTypeMmc = 13;
    internal const int BusTypeVirtual = 14;
    internal const int BusTypeFileBackedVirtual = 15;

    /// <summary>
    /// Classifies a disk by its storage bus type, falling back to the disk's
    /// BusType, and treats removable media on an internal bus as external.
    /// </summary>
    public static DiskConnection Classify(
        int storageBusType,
        BusType busType,
        bool removableMedia)
    {
        var connection = storageBusType switch
        {
            BusTypeUsb => DiskConnection.Usb,
            // SD and MMC are both memory cards.
            BusTypeSd or BusTypeMmc => DiskConnection.MemoryCard,
            BusTypeVirtual or BusTypeFileBackedVirtual => DiskConnection.Virtual,
            BusTypeFibre or BusTypeIScsi => DiskConnection.Network,
            // FireWire is external.
            BusType1394 => DiskConnection.External,
            _ => busType switch
            {
                BusType.USB => DiskConnection.Usb,
                BusType.Sd or BusType.Mmc => DiskConnection.MemoryCard,
                BusType.FileBackedVirtual => DiskConnection.Virtual,
                _ => DiskConnection.Internal
            }
        };

        return connection is DiskConnection.Internal && removableMedia
            ? DiskConnection.External
            : connection;
    }

    /// <summary>
    /// May a disk of this kind be deselected from "wipe all disks"?
    ///
    /// Anything that is not Internal.
    /// </summary>
    public static bool IsOptionalInTotalErase(DiskConnection connection) =>
        connection is not DiskConnection.Internal;

    /// <summary>
    /// May a disk be deselected from "wipe all disks"? Optional disks and
    /// hot-pluggable disks may.
    /// </summary>
    public static bool IsDeselectableInTotalErase(
        DiskConnection connection,
        bool hotplug)
        => IsOptionalInTotalErase(connection) || hotplug;

    /// <summary>
    /// Is a disk included in a "wipe all disks" run: requested disks are,
    /// and so is every disk that may not be deselected.
    /// </summary>
    public static bool TotalEraseSelection(
        DiskConnection connection,
        bool hotplug,
        bool requested)
        => requested || !IsDeselectableInTotalErase(connection, hotplug);

    /// <summary>
    /// The same rule for a disk that is not hot-pluggable.
    /// </summary>
    public static bool TotalEraseSelection(DiskConnection connection, bool requested)
        => TotalEraseSelection(connection, hotplug: false, requested);

    /// <summary>
    /// A disk's state before the operator has touched its checkbox:
    /// an internal disk is selected, any other disk is not.
    /// </summary>
    public static bool InitialTotalEraseSelection(DiskConnection connection)
        => !IsOptionalInTotalErase(connection);

    /// <summary>
    /// Can this disk hold the logs? External disks, USB disks and memory
    /// cards can.
    /// </summary>
    public static bool CanHoldLogs(DiskConnection connection)
        => connection is
            DiskConnection.External
            or DiskConnection.Usb
            or DiskConnection.MemoryCard;
}
