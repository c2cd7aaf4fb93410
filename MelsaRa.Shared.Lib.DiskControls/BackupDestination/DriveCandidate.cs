namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>One candidate for the drive-selection list: the volume the dialog offers, its kind, its capacity, and whether it is the source's own volume.</summary>
public sealed record DestinationDriveCandidate(
    string DisplayName,
    string RootPath,
    DestinationDriveKind Kind,
    long FreeSpace,
    long TotalSpace,
    bool HoldsBackupSource = false);
