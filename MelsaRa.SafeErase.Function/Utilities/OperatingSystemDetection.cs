using System.Globalization;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Utilities;

/// <summary>
/// Which operating system a disk or partition holds, and whether it belongs to the running Windows.
/// </summary>
public static class OperatingSystemDetection
{
    /// <summary>What an erase of a disk, or of one of its regions, would hit.</summary>
    public readonly record struct EraseCheck(bool IsRunningSystem, DetectedOperatingSystem OperatingSystem);

    // Partition types of Linux (file system, LVM, root x86-64, RAID) and of macOS (APFS, HFS+).
    private static readonly string[] LinuxGptTypes =
    [
        "0fc63daf-8483-4772-8e79-3d69d8477de4", "e6d6d379-f507-44c2-a23c-238f2a3df928",
        "4f68bce3-e8cd-4db1-96e7-fbcaf984b709", "a19d880f-05fc-4d3b-a006-743f0f84911e"
    ];

    private static readonly string[] MacGptTypes = ["7c3457ef-0000-11aa-aa11-00306543ecac", "48465300-0000-11aa-aa11-00306543ecac"];

    private const int LinuxMbrType = 0x83;
    private const int LinuxLvmMbrType = 0x8E;
    private const int MacMbrType = 0xAF;

    /// <summary>
    /// Whether the disk, or the region with the number, belongs to the running Windows and which operating system it holds.
    /// In a rescue environment nothing belongs to a running Windows.
    /// </summary>
    public static EraseCheck CheckErase(DriveProperty drive, uint? regionNumber = null, bool isRecoveryEnvironment = false)
    {
        if (regionNumber == null)
            return new EraseCheck(!isRecoveryEnvironment && IsRunningSystemDisk(drive), Detect(drive));

        var region = drive.Regions.FirstOrDefault(r => r.RegionId == regionNumber.Value);

        return region == null
            ? new EraseCheck(false, DetectedOperatingSystem.None)
            : new EraseCheck(!isRecoveryEnvironment && IsRunningSystemRegion(region, drive), Detect(region, drive));
    }

    /// <summary>The first operating system found on the regions of the disk.</summary>
    public static DetectedOperatingSystem Detect(DriveProperty drive) =>
        drive.Regions.Select(region => Detect(region, drive)).FirstOrDefault(os => os != DetectedOperatingSystem.None);

    public static DetectedOperatingSystem Detect(RegionProperty region, DriveProperty drive)
    {
        if (region.Type != RegionType.Allocated)
            return DetectedOperatingSystem.None;

        if (region.ContainsWindows)
            return DetectedOperatingSystem.Windows;

        var gptType = region.GptType.Trim('{', '}');

        if (LinuxGptTypes.Contains(gptType, StringComparer.OrdinalIgnoreCase) || region.MbrType is LinuxMbrType or LinuxLvmMbrType)
            return DetectedOperatingSystem.Linux;

        if (MacGptTypes.Contains(gptType, StringComparer.OrdinalIgnoreCase) || region.MbrType == MacMbrType)
            return DetectedOperatingSystem.MacOS;

        return DetectedOperatingSystem.None;
    }

    /// <summary>Whether Windows boots from the disk, or the disk holds a volume the running Windows uses.</summary>
    public static bool IsRunningSystemDisk(DriveProperty drive) =>
        drive.IsBoot || drive.IsSystem || drive.Regions.Any(region => IsRunningSystemRegion(region, drive));

    /// <summary>Whether the region is the system or boot partition, the Windows volume or holds a page file in use.</summary>
    public static bool IsRunningSystemRegion(RegionProperty region, DriveProperty drive)
    {
        if (region.Type != RegionType.Allocated)
            return false;

        if (region.IsSystem || region.HasPageFile)
            return true;

        var windowsRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));

        return region.DriveLetter != 0 && !string.IsNullOrEmpty(windowsRoot)
               && char.ToUpperInvariant((char)region.DriveLetter) == char.ToUpperInvariant(windowsRoot[0]);
    }

    /// <summary>The name of the operating system.</summary>
    public static string GetDisplayName(DetectedOperatingSystem operatingSystem, CultureInfo culture) => operatingSystem switch
    {
        DetectedOperatingSystem.Windows => "Windows",
        DetectedOperatingSystem.Linux => "Linux",
        DetectedOperatingSystem.MacOS => "macOS",
        _ => string.Empty
    };
}

/// <summary>The operating system found on a disk or partition.</summary>
public enum DetectedOperatingSystem
{
    None,
    Windows,
    Linux,
    MacOS
}
