/*
 * Holds a destination's total and free space.
 */
namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public sealed record DestinationCapacity(long TotalSpace, long FreeSpace);
