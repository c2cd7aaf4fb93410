namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Host services the destination editors call. Both default members let a host skip the drive
/// listing and help ID.
/// </summary>
public interface IBackupDestinationEnvironment
{
    string BrowseForFolder(string initialPath);
    IReadOnlyList<RemovableDrive> GetRemovableDrives();
    bool TryGetCredential(string credentialKey, out string username, out string password);
    void SaveCredential(string credentialKey, string username, string password);
    bool ConnectNetworkShare(string uncShareRoot, string username, string password);
    bool IsNetworkShareAccessible(string uncShareRoot);

    /// <summary>Drive candidates for the destination picker; a host without an enriched drive listing reports none.</summary>
    IReadOnlyList<DestinationDriveCandidate> GetDriveCandidates()
        => Array.Empty<DestinationDriveCandidate>();

    /// <summary>The application's base help ID; zero unless the host supplies one.</summary>
    int HelpID => 0;
}

public sealed record RemovableDrive(string DisplayName, string RootPath);
