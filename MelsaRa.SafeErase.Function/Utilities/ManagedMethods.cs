/*
 * Turns the drive and region data reported by ServiceInterface into erase-target lists, maps
 * numeric error codes to readable text, and decides which targets belong to the running system.
 * GetDrivesAndRegions fetches the current DriveProperty array and hands it to CreateEraseTargets,
 * which builds the PartitionTarget and DiskTarget objects. GetRegionsOfDisk and
 * GetPartsOfRunningSystem each trigger a fresh scan through GetDrivesAndRegions and then filter
 * its result. No mutable state is kept between calls, so every lookup re-reads the drives.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;

namespace MelsaRa.SafeErase.Function.Utilities
{
    public class ManagedMethods
    {
        /// <summary>
        /// Same value as ERRORCODES.FACILITY_USER_DEFINED_ERROR; every code
        /// GetUserDefinedErrorMessage recognizes carries these bits, e.g. 0x60000001 &amp;
        /// 0x60000000 = 0x60000000.
        /// </summary>
        public const uint userDefinedErrorMessageFlag = 0x60000000;

        /// <summary>
        /// Results of a browser data erase: 0 (OK) or 2 (OKClosedIEFirst) are success.
        /// </summary>
        public const int errOK = 0;
        public const int errOKClosedIEFirst = 2;

        /// <summary>
        /// Win32 error codes and the codes of the engine (customer bit set) the callbacks report.
        /// </summary>
        public enum ERRORCODES : uint
        {
            ERROR_FILE_NOT_FOUND = 2,
            ERROR_PATH_NOT_FOUND = 3,
            ERROR_SHARING_VIOLATION = 32,
            CANCELLED_BUT_PARTLY_OVERWRITTEN = 0x20000982,
            FACILITY_USER_DEFINED_ERROR = 0x60000000
        }

        /// <summary>
        /// check if region is in interest-region of OS for system files
        /// </summary>
        /// <param name="region"></param>
        /// <returns></returns>
        public static bool IsSystemReserved(RegionProperty region)
        {
            // Free regions are never reserved, whatever their letter or size. Example: a 100 MB
            // region without a letter gives true, the same region with a letter gives false, and a
            // 2 GB region without a letter gives false.
            if (region.Type == RegionType.Free) return false;

            //check if it is the well-known "EFI-Part"
            if (region.DriveLetter == 0 && region.Size <= 1024L * 1024 * 1024) return true; //less than 1 GB

            return false;
        }

        /// <summary>
        /// The region test runs first; only when it passes is the drive checked, so a small region
        /// without a letter on a disk that is not the running system disk gives false.
        /// </summary>
        public static bool IsSystemReserved(RegionProperty region, DriveProperty drive)
        {
            if (!IsSystemReserved(region)) return false;

            //check if it is probably a part of opertating system's bootloader
            return OperatingSystemDetection.IsRunningSystemDisk(drive);
        }

        /// <summary>
        /// Only NTFS regions, compared without regard to case, count as supporting UnErase; a null
        /// region or a blank file system gives false. The result sets each PartitionTarget's flag
        /// and, OR-ed over the kept regions, the DiskTarget's flag.
        /// </summary>
        private static bool SupportsUnErase(RegionProperty region)
        {
            if (region == null || string.IsNullOrWhiteSpace(region.FileSystem)) return false;
            return string.Equals(region.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// List all Files in Directory C:\$recycle.bin
        /// </summary>
        /// <param name="win32ErrorCode"></param>
        /// <returns></returns>
        public static string[] ListTrashFiles(bool getRecycleBinFolderPerDrive)
        {
            // Get SID of current user
            string userSid =  GetSIDOfCurrentUser();

            // Without a SID an empty array is returned and ServiceInterface is not asked for trash
            // files.
            if (userSid == null)
                return new string[0];
            ServiceInterface.WriteToLog("current sid is " + userSid);

            // Get filenames from $recycle.bin. SID in managed layer is the one of the process that started 
            // this program.
            return ServiceInterface.ListTrashFiles(userSid, getRecycleBinFolderPerDrive);
        }

        /// <summary>
        /// Returns null when the current identity or its User is null, which ListTrashFiles checks
        /// before using the value.
        /// </summary>
        public static string GetSIDOfCurrentUser()
        {
            // Get SID of current user
            return System.Security.Principal.WindowsIdentity.GetCurrent()?.User?.Value;
        }

        /// <summary>
        /// Only three codes map to resource strings; any other code, even one carrying the
        /// user-defined bits, yields an empty string rather than null.
        /// </summary>
        public static string GetUserDefinedErrorMessage(uint win32ErrorCode)
        {
            if (win32ErrorCode == 0x60000003)
                return Strings.Ignored;
            else if (win32ErrorCode == 0x60000001)
                return Strings.TrimIsNotSupported;
            else if (win32ErrorCode == 0x60000002) 
                return Strings.TrimIsNotSupported;
            else 
                return string.Empty;
        }

        /// <summary>
        /// Get a human readable message for the Win32-Error code
        /// 
        /// Check https://msdn.microsoft.com/de-de/library/cc704587.aspx for error codes and descriptions
        /// </summary>
        /// <param name="win32ErrorCode"></param>
        /// <returns></returns>
        public static string GetWin32ErrMsg(uint errorid)
        {
            // The specific engine codes are matched before the range test at the end. This order
            // matters for CANCELLED_BUT_PARTLY_OVERWRITTEN and 0x20000984: both are below
            // int.MaxValue, so checked later they would fall into the Win32Exception branch.
            if (errorid == ErrorPartOfRunningSystem)
            {
                return Strings.Drives_SystemHint;
            }

            if (errorid == ErrorTargetChanged)
            {
                return MelsaRa.SafeErase.Resources.Properties.Strings.Drives_TargetChanged;
            }

            if (errorid == ErrorProtectedLocation)
            {
                return MelsaRa.SafeErase.Resources.Properties.Strings.ProtectedLocation;
            }

            if (errorid == ErrorRequestFailed)
            {
                return MelsaRa.SafeErase.Resources.Properties.Strings.EraseRequestFailed;
            }
            
            if (errorid == (uint)ERRORCODES.CANCELLED_BUT_PARTLY_OVERWRITTEN)
            {
                return MelsaRa.SafeErase.Resources.Properties.Strings.CancelledPartlyOverwritten;
            }

            if (errorid == 0x20000984)
            {
                return MelsaRa.SafeErase.Resources.Properties.Strings.ClusterTips_NotOnThisFileSystem;
            }

            if (errorid == ErrorProhibitedByPolicy)
            {
                return MelsaRa.SafeErase.Resources.Properties.Strings.ProhibitedByPolicy;
            }

            //return system error message for internal win32 error codes
            if (errorid <= 2147483647)
            {
                // Codes up to int.MaxValue fit in an int, so they are converted and passed to
                // Win32Exception, whose Message supplies the system text.
                return new Win32Exception(Convert.ToInt32(errorid)).Message;
            }

            // Reachable only because 0x80310000 is above int.MaxValue and so skips the branch
            // above.
            if (errorid == 0x80310000) 
            {
                return MelsaRa.SafeErase.Resources.Properties.Strings.FVE_E_LOCKED_VOLUME;
            }

            // Any other high code is shown as upper-case hex, e.g. 0x80310001 becomes
            // "0x80310001".
            return $"0x{errorid:X}";
        }

        /// <summary>
        /// Each call asks ServiceInterface again; nothing is cached here.
        /// </summary>
        public static DriveProperty[] GetDrives()
        {
            return ServiceInterface.GetAllDriveProperties();
        }

        /// <summary>
        /// The exclude flags drop regions from the result, while the disable flags keep targets but
        /// mark them IsDisabled.
        /// </summary>
        public static List<EraseTarget> GetDrivesAndRegions(bool excludeRawPartitions, bool excludeUnpartitionedAreas, bool disableDisks, bool disableRegions)
        {
            ServiceInterface.WriteToLog("Try GetDrives()");
            
            DriveProperty[] drives = GetDrives();

            ServiceInterface.WriteToLog($"Find {drives.Length} drives");

            // In either recovery mode no target is marked IsOnlyDestructableOffline, because
            // CreateEraseTargets ANDs that flag with !isRecoveryEnvironment.
            bool isRecoveryEnvironment = MelsaRa.SafeErase.Function.Configuration.SharedConfig.IsFortressMode || MelsaRa.SafeErase.Function.Configuration.SharedConfig.IsBlueCon;
            return CreateEraseTargets(drives, excludeRawPartitions, excludeUnpartitionedAreas, disableDisks, disableRegions, isRecoveryEnvironment);
        }

        /// <summary>
        /// For each drive, its kept PartitionTargets are added first and its DiskTarget last, so
        /// the list is grouped per drive with the disk after its regions.
        /// </summary>
        internal static List<EraseTarget> CreateEraseTargets(
            IEnumerable<DriveProperty> drives,
            bool excludeRawPartitions,
            bool excludeUnpartitionedAreas,
            bool disableDisks,
            bool disableRegions,
            bool isRecoveryEnvironment)
        {
            var targets = new List<EraseTarget>();

            foreach (var d in drives)
            {
                // The DiskTarget, including its operating-system detection, is built before the
                // cdrom and ramdisk filter, so this work also runs for drives that are then
                // skipped.
                var disk = new DiskTarget()
                {
                    Path = d.FileName,
                    DiskName = d.VendorName,
                    Size = Convert.ToInt64(d.Size),
                    VendorName = d.VendorName,
                    Revision = d.Revision,
                    SerialNumber = d.SerialNumber,
                    IsDisabled = disableDisks,
                    DiskId = Convert.ToInt32(d.DiskNumber),
                    IsOnlyDestructableOffline = !isRecoveryEnvironment && OperatingSystemDetection.IsRunningSystemDisk(d),
                    DetectedOperatingSystem = OperatingSystemDetection.Detect(d),
                    Device = StorageDeviceInfo.From(d),
                };

                // The device path is lowered and matched as a substring; a skipped drive
                // contributes neither a disk target nor any region targets.
                if (disk.Path.ToLowerInvariant().Contains("\\cdrom")) continue;
                if (disk.Path.ToLowerInvariant().Contains("\\ramdisk")) continue;

                switch (d.Type)
                {
                    case DiskType.Floppy:
                        // Region targets later copy disk.DiskName, so they also carry the floppy
                        // resource name.
                        disk.DiskName = Strings.FloppyDrive;
                        disk.DiskType = XmlDiskType.FLOPPY;
                        break;
                    case DiskType.Hard:
                        disk.DiskType = XmlDiskType.HDD;
                        break;
                    case DiskType.SSD:
                        disk.DiskType = XmlDiskType.SSD;
                        break;

                    default:
                        disk.DiskType = XmlDiskType.Unknown;
                        break;
                }

                // For an unknown type, WMI disks are searched by disk number; an NVMe bus promotes
                // the disk to SSD, any other bus leaves it Unknown, and the loop stops at the
                // first match. WMI failures are logged and otherwise ignored.
                if (disk.DiskType == XmlDiskType.Unknown)
                {
                    try
                    {
                        var wmiDisks = MelsaRa.Shared.Lib.WMI.Disk.GetInstances();
                        foreach (var wmiDisk in wmiDisks)
                        {
                            if (Convert.ToInt32(wmiDisk.Number) != d.DiskNumber) continue;

                            if (wmiDisk.BusType == MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.NVMe)
                            {
                                disk.DiskType = XmlDiskType.SSD;
                            }
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Helper.LogException(ex);
                    }
                }

                // Only five bus types are mapped; every other value becomes ebtUnknown. Connection
                // is classified separately from the raw storage bus type, bus type and removable
                // flag.
                switch (d.BusType)
                {
                    case BusType.FileBackedVirtual:
                        disk.BusType = XmlBusType.ebtBusTypeFileBackedVirtual;
                        break;
                    case BusType.Mmc:
                        disk.BusType = XmlBusType.ebtBusTypeMmc;
                        break;
                    case BusType.Sd:
                        disk.BusType = XmlBusType.ebtBusTypeSd;
                        break;
                    case BusType.USB:
                        disk.BusType = XmlBusType.ebtBusTypeUsb;
                        break;
                    case BusType.Legacy:
                        disk.BusType = XmlBusType.ebtLegacy;
                        break;
                    default:
                        disk.BusType = XmlBusType.ebtUnknown;
                        break;
                }

                disk.Connection = DiskClassification.Classify(d.StorageBusType, d.BusType, d.RemovableMedia);
                disk.StorageBusType = d.StorageBusType;
                disk.IsHotplug = d.DeviceHotplug;

                // Both values accumulate only over regions that survive the filter below.
                bool anyRegionSupportsUnErase = false;
                int displayedRegionCount = 0;
                for (int i = 0; i < d.Regions.Count; i++)
                {
                    var regionProperty = d.Regions[i];

                    var regionSupportsUnErase = SupportsUnErase(regionProperty);
                    var isUnknown = regionProperty.Type == RegionType.Unknown;
                    var isFree = regionProperty.Type == RegionType.Free;
                    var isRawPartition = regionProperty.FileSystem.ToUpper().Equals("RAW");

                    // Since && binds tighter than ||, unknown and CDFS regions are always skipped,
                    // free areas only when excludeUnpartitionedAreas is set, and RAW partitions
                    // only when excludeRawPartitions is set.
                    if (isUnknown || isFree && excludeUnpartitionedAreas || isRawPartition && excludeRawPartitions || string.Compare(regionProperty.FileSystem, "CDFS", true) == 0) { continue; }

                    // RegionNumber is the index into d.Regions, skipped entries included, so
                    // numbers can have gaps; RegionId comes from the provider. DiskType, BusType
                    // and Connection are copied from the disk, which is why they are resolved
                    // above first.
                    var region = new PartitionTarget()
                    {
                        Path = regionProperty.DeviceName,
                        DiskName = disk.DiskName,
                        VolumeName = regionProperty.Label,
                        DeviceName = regionProperty.VolumeName,
                        VolumeLetter = Helper.GetDriveLetterFromCharCode(regionProperty.DriveLetter),
                        Size = Convert.ToInt64(regionProperty.Size),
                        StartCluster = regionProperty.Start,
                        FileSystem = regionProperty.FileSystem,
                        DriveNumber = Convert.ToInt32(d.DiskNumber),
                        RegionNumber = i,
                        IsSystemDrive = regionProperty.IsSystem,
                        IsPageFileDrive = regionProperty.HasPageFile,
                        IsActive = regionProperty.IsActive,
                        IsOnlyDestructableOffline = !isRecoveryEnvironment && (regionProperty.DestructiblyOfflineOnly || OperatingSystemDetection.IsRunningSystemRegion(regionProperty, d)),
                        DetectedOperatingSystem = OperatingSystemDetection.Detect(regionProperty, d),
                        SerialNumber = d.SerialNumber,
                        DiskId = Convert.ToInt32(d.DiskNumber),
                        SupportsUnErase = regionSupportsUnErase,
                        RegionId = Convert.ToInt32(regionProperty.RegionId),
                        Freespace = Convert.ToInt64(regionProperty.Freespace),
                        DiskType = disk.DiskType,
                        BusType = disk.BusType,
                        Connection = disk.Connection,
                        Device = disk.Device,
                    };

                    anyRegionSupportsUnErase |= regionSupportsUnErase;
                    region.IsDisabled = disableRegions;

                    targets.Add(region);
                    displayedRegionCount++;

                    // Because disableRegions is the same for every region, the disk ends up
                    // disabled if disableDisks is set or if disableRegions is set and at least one
                    // region was kept.
                    if (region.IsDisabled)
                    {
                        disk.IsDisabled = true;
                    }
                }

                disk.SupportsUnErase = anyRegionSupportsUnErase;
                // Example: 4 partitions with 3 regions shown gives 1. Shown free areas also count,
                // so 2 partitions with 3 shown regions gives -1, which is clamped to 0.
                disk.UnlistedPartitionCount = Math.Max(0, d.Partitions.Count - displayedRegionCount);
                ServiceInterface.WriteToLog("Add EraseTarget");
                targets.Add(disk);
            }

            return targets;
        }

        /// <summary>
        /// Performs a full rescan with nothing excluded or disabled, then keeps only the
        /// PartitionTargets whose DiskId matches; disk targets are never returned.
        /// </summary>
        public static List<EraseTarget> GetRegionsOfDisk(int diskId)
        {
            // Get all eraseTargets
            List<EraseTarget> eraseTargets = GetDrivesAndRegions(false, false, false, false);

            // Create PossibleTarget-list that contains only PossibleTarget of given disk to return
            List<EraseTarget> regions = new List<EraseTarget>();
            foreach (EraseTarget eraseTarget in eraseTargets)
            {
                if (eraseTarget is PartitionTarget region && region.DiskId == diskId)
                {
                    // Add in regions-list
                    regions.Add(eraseTarget);
                }
            }

            // Return all detected regions
            return regions;
        }

        /// <summary>
        /// Gets the system drive and all partitions that are part of a system os
        /// </summary>
        /// <returns></returns>
        public static List<EraseTarget> GetPartsOfRunningSystem(IEnumerable<EraseTarget> targets)
        {
            // In either recovery mode nothing is treated as part of the running system.
            if (MelsaRa.SafeErase.Function.Configuration.SharedConfig.IsFortressMode || MelsaRa.SafeErase.Function.Configuration.SharedConfig.IsBlueCon)
            {
                return new List<EraseTarget>();
            }

            // Only disk and partition targets are checked; if there are none, the drive rescan
            // below is skipped.
            var systemTargets = targets.Where(target => target is DiskTarget || target is PartitionTarget).ToList();
            if (systemTargets.Count == 0)
            {
                return new List<EraseTarget>();
            }

            // Get all eraseTargets
            List<EraseTarget> currentTargets = GetDrivesAndRegions(false, false, false, false);

            // Targets are judged against a fresh scan, so flags that changed since the targets
            // were created are taken into account.
            return systemTargets.Where(target => IsPartOfRunningSystem(target, currentTargets)).ToList();
        }

        /// <summary>
        /// A disk with no current match falls back to its own stored offline-only flag. A matched
        /// disk that is not offline-only counts only if some current partition on it is a system
        /// partition; otherwise it counts. A partition is matched by DiskId and RegionId, and the
        /// passed target is used when no match exists.
        /// </summary>
        internal static bool IsPartOfRunningSystem(EraseTarget target, IReadOnlyCollection<EraseTarget> currentTargets)
        {
            if (target is DiskTarget systemDisk)
            {
                var matchedDisk = currentTargets.OfType<DiskTarget>().FirstOrDefault(d => d.DiskId == systemDisk.DiskId);
                if (matchedDisk == null) return systemDisk.IsOnlyDestructableOffline;
                if (!matchedDisk.IsOnlyDestructableOffline)
                    return currentTargets.OfType<PartitionTarget>().Any(p => p.DiskId == systemDisk.DiskId && IsSystemPartition(p));
                return true;
            }

            if (target is PartitionTarget systemPartition)
            {
                var matchedPartition = currentTargets.OfType<PartitionTarget>().FirstOrDefault(p => p.DiskId == systemPartition.DiskId && p.RegionId == systemPartition.RegionId);
                return IsSystemPartition(matchedPartition ?? systemPartition);
            }

            return false;
        }

        /// <summary>
        /// Any one of the three flags is enough, e.g. a data partition holding only a page file
        /// counts as a system partition.
        /// </summary>
        internal static bool IsSystemPartition(PartitionTarget partition)
        {
            return partition.IsSystemDrive || partition.IsPageFileDrive || partition.IsOnlyDestructableOffline;
        }
    }
}
