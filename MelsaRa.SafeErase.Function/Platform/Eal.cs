using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.Shared.Lib.Base.Logging;
using DiskManager = MelsaRa.SafeErase.Function.Core.DiskManagement;
using DriveInfoNet = System.IO.DriveInfo;
using CoreEraseProgressData = MelsaRa.SafeErase.Function.Core.EraseProgressData;

namespace MelsaRa.SafeErase.Function.Platform;

public static class Eal
{
    #region Error codes

    public const uint ErrorFileNotFound = 2;
    public const uint ErrorPathNotFound = 3;
    public const uint ErrorBadPathName = 161;
    public const uint ErrorProtectedLocation = 536873266;
    private const int ErrorInvalidParameter = 87;
    public const uint ErrorPartOfRunningSystem = 536872288;
    public const uint ErrorTargetChanged = 536873026;
    public const uint ErrorRequestFailed = 536873250;
    public const uint ErrorProhibitedByPolicy = 536873320;

    private const int TrashEnumerationProgressIntervalMs = 250;

    #endregion

    #region Internal layout identity

    internal static string LayoutIdOf(string? gptGuid, uint mbrSignature)
    {
        if (string.IsNullOrWhiteSpace(gptGuid))
            return mbrSignature == 0 ? string.Empty : $"MBR:{mbrSignature:X8}";
        return gptGuid.Trim().ToUpperInvariant();
    }

    #endregion

    #region Volume/Drive Enumeration

    private static readonly object _cacheLock = new();
    private static volatile Dictionary<uint, DriveProperty> _driveCache = new();
    private static volatile Dictionary<Tuple<uint, uint>, RegionProperty> _regionCache = new();

    public static void RefreshDrives()
    {
        var tempDriveCache = new Dictionary<uint, DriveProperty>();
        var tempRegionCache = new Dictionary<Tuple<uint, uint>, RegionProperty>();

        try
        {
            var volumeCache = BuildVolumeCache();

            foreach (var disk in MelsaRa.Shared.Lib.WMI.Disk.GetInstances())
            {
                var driveProp = new DriveProperty
                {
                    DiskNumber = (uint)disk.Number,
                    FileName = $"\\\\.\\PhysicalDrive{disk.Number}",
                    VendorName = string.IsNullOrWhiteSpace(disk.Manufacturer) ? disk.FriendlyName : disk.Manufacturer,
                    Manufacturer = disk.Manufacturer?.Trim() ?? string.Empty,
                    Model = (string.IsNullOrWhiteSpace(disk.Model) ? disk.FriendlyName : disk.Model)?.Trim() ?? string.Empty,
                    LogicalSectorSize = disk.IsLogicalSectorSizeNull ? 0 : (int)disk.LogicalSectorSize,
                    SerialNumber = disk.SerialNumber,
                    UniqueId = disk.UniqueId?.Trim() ?? string.Empty,
                    LayoutId = LayoutIdOf(disk.Guid, disk.Signature),
                    Revision = disk.FirmwareVersion,
                    Size = (long)disk.Size,
                    Type = DiskManagement.IsSolidStateDrive((int)disk.Number) ? DiskType.SSD : DiskType.Hard,
                    BusType = MapWmiBusType(disk.BusType),
                    StorageBusType = (int)disk.BusType,
                    RemovableMedia = DiskManagement.HasRemovableMedia(disk.Number),
                    DeviceHotplug = DiskManagement.IsHotplugDevice(disk.Number),
                    IsBoot = disk.IsBoot,
                    IsSystem = disk.IsSystem,
                    Regions = new()
                };

                tempDriveCache.Add((uint)disk.Number, driveProp);
            }

            var pageFiles = GetPageFileDriveLetters();

            foreach (var partition in MelsaRa.Shared.Lib.WMI.Partition.GetInstances())
            {
                if (tempDriveCache.TryGetValue((uint)partition.DiskNumber, out var drive))
                {
                    drive.Partitions.Add(new()
                    {
                        PartitionNumber = partition.PartitionNumber,
                        GptType = partition.GptType ?? string.Empty,
                        MbrType = (int)partition.MbrType,
                        IsActive = partition.IsActive
                    });
                }

                if (volumeCache.ContainsKey(Tuple.Create((uint)partition.DiskNumber, (uint)partition.PartitionNumber)))
                {
                    var volumeInfo = volumeCache[Tuple.Create((uint)partition.DiskNumber, (uint)partition.PartitionNumber)];

                    var regionProp = new RegionProperty
                    {
                        Type = RegionType.Allocated,
                        DeviceName = partition.AccessPaths != null && partition.AccessPaths.Count() > 0 ? partition.AccessPaths[0] : string.Empty,
                        VolumeName = volumeInfo.VolumePath,
                        Label = volumeInfo.Label,
                        FileSystem = volumeInfo.FileSystemType,
                        DriveLetter = partition.DriveLetter,
                        Start = (long)partition.Offset,
                        Size = (long)partition.Size,
                        RegionId = (uint)partition.PartitionNumber,
                        IsActive = partition.IsActive,
                        IsSystem = partition.IsSystem || partition.IsBoot,
                        HasPageFile = partition.DriveLetter != 0 && pageFiles.Contains(char.ToUpperInvariant(partition.DriveLetter)),
                        DestructiblyOfflineOnly = false,
                        IsIndestructible = false,
                        Freespace = volumeInfo.FreeBytes,
                        GptType = partition.GptType ?? string.Empty,
                        MbrType = (int)partition.MbrType,
                        ContainsWindows = ContainsWindowsFolder(volumeInfo.VolumePath, volumeInfo.FileSystemType),
                    };

                    tempRegionCache.Add(Tuple.Create((uint)partition.DiskNumber, (uint)partition.PartitionNumber), regionProp);
                    tempDriveCache[(uint)partition.DiskNumber].Regions.Add(regionProp);
                }
            }

            foreach (var drive in tempDriveCache.Values)
                AddFreeAreas(drive, tempRegionCache);
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "RefreshDrives failed during drive/partition enumeration");
            ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, "RefreshDrives error: " + ex.Message);
        }

        lock (_cacheLock)
        {
            _driveCache = tempDriveCache;
            _regionCache = tempRegionCache;
        }
    }

    internal const uint FreeAreaRegionIdBase = 1000;

    private static void AddFreeAreas(DriveProperty drive, Dictionary<Tuple<uint, uint>, RegionProperty> regions)
    {
        DiskLayout? layout = DiskLayout.Read(drive.DiskNumber);

        if (layout == null)
            return;

        var areas = layout.FreeAreas(drive.Size, drive.LogicalSectorSize > 0 ? drive.LogicalSectorSize : 512);

        for (int i = 0; i < areas.Count; i++)
        {
            var region = new RegionProperty
            {
                Type = RegionType.Free,
                Label = string.Format(Resources.Properties.Strings.Drives_UnpartitionedArea, Utilities.Helper.GetReadableFileSize(areas[i].Item1)),
                Start = areas[i].Item1,
                Size = areas[i].Item2,
                RegionId = (uint)(FreeAreaRegionIdBase + i),
            };

            regions[Tuple.Create(drive.DiskNumber, region.RegionId)] = region;
            drive.Regions.Add(region);
        }

        if (areas.Count > 0)
            Internals.Log?.Info($"Disk {drive.DiskNumber}: {areas.Count} unpartitioned area(s), {layout.Style}");
    }

    private static HashSet<char> GetPageFileDriveLetters()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management");
            return ParsePageFileDriveLetters(key?.GetValue("ExistingPageFiles") as string[]);
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "Reading the page files in use failed");
            return new();
        }
    }

    // The registered paths are device paths (\??\C:\pagefile.sys); their drive letters are collected.
    internal static HashSet<char> ParsePageFileDriveLetters(IEnumerable<string>? pageFiles)
    {
        var letters = new HashSet<char>();

        foreach (var pageFile in pageFiles ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(pageFile))
                continue;

            var path = pageFile.Trim();
            if (path.StartsWith(@"\??\", StringComparison.Ordinal) || path.StartsWith(@"\\?\", StringComparison.Ordinal))
                path = path[4..];

            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
                letters.Add(char.ToUpperInvariant(path[0]));
        }

        return letters;
    }

    private static bool ContainsWindowsFolder(string? volumePath, string? fileSystem)
    {
        if (string.IsNullOrEmpty(volumePath) || !string.Equals(fileSystem, "NTFS", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            return Directory.Exists(Path.Combine(volumePath, "Windows", "System32"));
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "Checking " + volumePath + " for a Windows installation failed");
            return false;
        }
    }

    private static Dictionary<Tuple<uint, uint>, Core.VolumeInfo> BuildVolumeCache()
    {
        var volumeCache = new Dictionary<Tuple<uint, uint>, Core.VolumeInfo>();

        try
        {
            foreach (var p2v in MelsaRa.Shared.Lib.WMI.PartitionToVolume.GetInstances())
            {
                var partition = new MelsaRa.Shared.Lib.WMI.Partition(p2v.Partition);
                var volume = new MelsaRa.Shared.Lib.WMI.Volume(p2v.Volume);

                volumeCache.Add(Tuple.Create((uint)partition.DiskNumber, (uint)partition.PartitionNumber), new VolumeInfo
                {
                    VolumePath = volume.Path0,
                    FileSystemType = volume.FileSystem,
                    VolumeSerialNumber = volume.UniqueId,
                    TotalBytes = (long)volume.Size,
                    FreeBytes = (long)volume.SizeRemaining,
                    BytesPerSector = 0,
                    SectorsPerCluster = 0,
                    TotalClusters = 0,
                    FreeClusters = 0,
                    Label = volume.FileSystemLabel,
                    StartingOffset = (long)partition.Offset
                });
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "BuildVolumeCache failed during WMI query");
            return volumeCache;
        }

        return volumeCache;
    }

    private static BusType MapWmiBusType(MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues wmiBusType)
    {
        return wmiBusType switch
        {
            MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.USB => BusType.USB,
            MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.SD => BusType.Sd,
            MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.MMC => BusType.Mmc,
            MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.FileBackedVirtual => BusType.FileBackedVirtual,
            MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.Unknown or MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.Reserved => BusType.Unknown,
            _ => BusType.Legacy
        };
    }

    public static DriveProperty[] GetAllDriveProperties()
    {
        try
        {
            return _driveCache.Values.OrderBy(driveProperty => driveProperty.DiskNumber).ToArray();
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "GetAllDriveProperties failed");
            return Array.Empty<DriveProperty>();
        }
    }

    public static uint GetDriveCount()
    {
        try
        {
            return (uint)_driveCache.Count;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "GetDriveCount failed");
            return 0;
        }
    }

    public static uint GetDriveRegionsCount(uint driveId)
    {
        try
        {
            // from cache
            return (uint)_regionCache.Keys.Count(k => k.Item1 == driveId);
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, $"GetDriveRegionsCount failed for driveId: {driveId}");
            return 0;
        }
    }

    public static DriveProperty? GetDriveProperty(uint driveIndex)
    {
        try
        {
            if (_driveCache.TryGetValue(driveIndex, out var property))
            {
                return property;
            }

            var driveInfo = GetDriveInfoFromCore(driveIndex);
            if (driveInfo != null)
            {
                var driveProperty = ConvertToDriveProperty(driveInfo, driveIndex);
                lock (_cacheLock)
                {
                    var newCache = new Dictionary<uint, DriveProperty>(_driveCache);
                    newCache[driveIndex] = driveProperty;
                    _driveCache = newCache;
                }
                return driveProperty;
            }

            return null;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, $"GetDriveProperty failed for driveIndex: {driveIndex}");
            return null;
        }
    }

    public static RegionProperty? GetRegionProperty(uint driveId, uint regionNumber)
    {
        try
        {
            // from cache
            var regionKey = Tuple.Create(driveId, regionNumber);
            if (_regionCache.TryGetValue(regionKey, out var property))
            {
                return property;
            }

            return null;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, $"GetRegionProperty failed for driveId: {driveId}, regionNumber: {regionNumber}");
            return null;
        }
    }

    private static Core.DriveInfo? GetDriveInfoFromCore(uint diskNumber)
    {
        try
        {
            var driveInfo = new Core.DriveInfo
            {
                DiskNumber = diskNumber,
                DevicePath = $"\\\\.\\PhysicalDrive{diskNumber}"
            };

            var props = Core.DiskManagement.GetStorageDeviceProperties((int)diskNumber);
            if (props != null)
            {
                driveInfo.Vendor = !string.IsNullOrWhiteSpace(props.VendorName) ? props.VendorName : $"Unknown-{diskNumber:D3}";
                driveInfo.SerialNumber = props.SerialNumber?.Trim() ?? string.Empty;
                driveInfo.Revision = !string.IsNullOrWhiteSpace(props.Revision) ? props.Revision : $"REV-{diskNumber:D3}";
                driveInfo.BusType = props.BusType;
            }
            else
            {
                return null;
            }
            driveInfo.Size = Core.DiskManagement.GetDriveSize((int)diskNumber);
            driveInfo.IsSSD = Core.DiskManagement.IsSolidStateDrive((int)diskNumber);

            return driveInfo;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, $"GetDriveInfoFromCore failed for diskNumber: {diskNumber}");
            return null;
        }
    }

    private static DriveProperty ConvertToDriveProperty(Core.DriveInfo driveInfo, uint diskNumber)
    {
        return new DriveProperty
        {
            DiskNumber = diskNumber,
            FileName = driveInfo.DevicePath,
            VendorName = driveInfo.Vendor,
            SerialNumber = driveInfo.SerialNumber,
            Revision = driveInfo.Revision,
            Size = driveInfo.Size,
            Type = driveInfo.IsSSD ? DiskType.SSD : DiskType.Hard,
            BusType = MapStorageBusType(driveInfo.BusType),
            StorageBusType = driveInfo.BusType,
            RemovableMedia = DiskManagement.HasRemovableMedia(diskNumber),
            DeviceHotplug = DiskManagement.IsHotplugDevice(diskNumber),
            Regions = new()
        };
    }

    private static BusType MapStorageBusType(int storageBusType)
    {
        return storageBusType switch
        {
            DiskClassification.BusTypeUsb => BusType.USB,
            DiskClassification.BusTypeSd => BusType.Sd,
            DiskClassification.BusTypeMmc => BusType.Mmc,
            DiskClassification.BusTypeFileBackedVirtual => BusType.FileBackedVirtual,
            0 => BusType.Unknown,             // BusTypeUnknown
            _ => BusType.Legacy
        };
    }

    #endregion

    #region File/Folder Erasure

    public delegate bool ListCallback(ListEraseCallbackData data);

    public struct ListEraseCallbackData
    {
        public ListEraseCallbackData()
        {
        }

        /// <summary>
        /// True if only the cancelling status need to be determined.
        /// False To get additional progress status data. the caller should return the status for cancel operations.
        /// </summary>
        public bool CheckForCancelOnly { get; set; }
        /// <summary>
        /// True if new step of processing started.
        /// </summary>
        public bool IsStepChange { get; set; }
        /// <summary>
        /// The function current processing step.
        /// </summary>
        public ListEraseProcessingStep ProcessStep { get; set; }
        /// <summary>
        /// True if an item has been erased. File or directory, check IsDirectory for item type.
        /// </summary>
        public bool IsItemDone { get; set; }
        /// <summary>
        /// The ms executed on the last item.
        /// </summary>
        public long ItemDoneTime { get; set; }
        /// <summary>
        /// The bytes erased by last item.
        /// Note: The size is real total size of erased files, not including any other files erased by auto_fix.
        /// </summary>
        public long ItemDoneSize { get; set; }
        /// <summary>
        /// The total bytes in all files that identified on Analyze. This function may unable to analyze some kind of item like file on network.
        /// </summary>
        public long TotalBytesAnalyze { get; set; }
        /// <summary>
        /// The total bytes erased at the time.
        /// </summary>
        public long TotalBytesErase { get; set; }
        /// <summary>
        /// True if the item currently processed is a directory. the callback should show both directory name with file to user.
        /// Note: the function may process directories internally even this is a file process, if the work item path points to a directory.
        /// </summary>
        public bool IsItemErase { get; set; }
        /// <summary>
        /// True if an item has been found.
        /// Note: this function will call the callback function normally even if item not found.
        /// </summary>
        public bool IsItemFound { get; set; }
        /// <summary>
        /// The target of the link item handled last, reported while erasing a directory.
        /// </summary>
        public string? LinkTarget { get; set; } = string.Empty;
        /// <summary>
        /// The detail of the last ItemDone: how the item was handled besides the actual erasure. None otherwise.
        /// </summary>
        public EraseOutcome Outcome { get; set; }
        /// <summary>
        /// Items erased in this callback; file or directory, check IsDirectory for item type.
        /// </summary>
        public string? ItemName { get; set; } = string.Empty;
        /// <summary>
        /// The current erasure item (file/directory) processed.
        /// </summary>
        public int ItemCurrent { get; set; }
        /// <summary>
        /// The total number of erasure items (files/directories) in the queue.
        /// </summary>
        public int ItemTotal { get; set; }
        /// <summary>
        /// The current algorithm overwrite pass. @see ISafeErase interface for more info about overwriting.
        /// </summary>
        public int PassCurrent { get; set; }
        /// <summary>
        /// The toal number of passes. @see ISafeErase interface for more info about overwriting passes.
        /// </summary>
        public int PassTotal { get; set; }
        /// <summary>
        /// The estimated time to complete this processing function left by ms.
        /// Note: this value calculated for estimation purpose only, it may or may not accurate under some conditions.
        /// </summary>
        public int TimeRemaining { get; set; }
        /// <summary>
        /// Progress status of the currently enumerated/processed file between 0 and 100 percent.
        /// </summary>
        public int Progress { get; set; }
        /// <summary>
        /// True if any error occurred both Win32 or internal on the current processing function.
        /// </summary>
        public bool IsErrorOccurred { get; set; }
        /// <summary>
        /// Erasure Win32 error code on the current processing function. Call GetWin32ApiErrorDesc function to know the error details.
        /// </summary>
        public uint SafeEraseError { get; set; }
        /// <summary>
        /// System Win32 error code on the current processing function. Call GetLastError function to know the error details.
        /// </summary>
        public uint Win32Error { get; set; }
    }

    private sealed class CallbackHandler
    {
        public ListCallback? callback;
        public bool cancelled;
        public int currentItem;
        public int totalItems;

        internal bool CallCallback(ListEraseCallbackData data)
        {
            if (callback != null && !callback(data))
                cancelled = true;

            return !cancelled;
        }

        internal bool DirectoryEraseCallback(CoreEraseProgressData data) => CallCallback(new ListEraseCallbackData
        {
            ProcessStep = ListEraseProcessingStep.Erase,
            ItemName = data.ItemName,
            ItemCurrent = currentItem,
            ItemTotal = totalItems,
            PassCurrent = data.PassCurrent,
            PassTotal = data.PassTotal,
            Progress = data.Progress,
            IsItemFound = true,
            IsItemDone = data.IsItemDone,
            ItemDoneSize = data.ItemDoneSize,
            Outcome = data.Outcome,
            LinkTarget = data.LinkTarget,
            IsErrorOccurred = data.IsError,
            Win32Error = (uint)data.Win32Error
        });

        internal bool FileEraseCallback(CoreEraseProgressData data) => CallCallback(new ListEraseCallbackData
        {
            ProcessStep = ListEraseProcessingStep.Erase,
            ItemName = data.ItemName,
            ItemCurrent = currentItem,
            ItemTotal = totalItems,
            PassCurrent = data.PassCurrent,
            PassTotal = data.PassTotal,
            Progress = data.Progress,
            IsItemFound = true,
            IsItemDone = data.IsItemDone,
            ItemDoneSize = data.ItemDoneSize,
            Outcome = data.Outcome,
            IsErrorOccurred = data.IsError,
            Win32Error = (uint)data.Win32Error
        });
    }

    public static bool AnalyzeList(string[] list, ListCallback? callback, bool followLinks = false)
    {
        if (list.Length == 0)
            return false;

        long totalBytes = 0;
        int itemTotal = 0;

        foreach (var item in list)
        {
            var trimmedPath = TrimListPath(item);
            if (string.IsNullOrEmpty(trimmedPath)) continue;

            try
            {
                if (Directory.Exists(Core.FileSystemLinks.ExactPath(trimmedPath)))
                {
                    var dirInfo = new DirectoryInfo(Core.FileSystemLinks.ExactPath(trimmedPath));

                    if (Core.FileSystemLinks.IsLink(dirInfo))
                        continue;

                    var walk = Core.DirectoryWalk.Run(dirInfo.FullName, followLinks);

                    foreach (var file in walk.Files)
                    {
                        totalBytes += file.Length;
                        itemTotal++;
                    }

                    foreach (var followedLink in walk.FollowedLinks)
                    {
                        var target = new FileInfo(followedLink.TargetPath);
                        if (!followedLink.IsDirectory && !followedLink.TargetAlreadyIncluded && target.Exists)
                        {
                            totalBytes += target.Length;
                            itemTotal++;
                        }
                    }
                }
                else if (File.Exists(Core.FileSystemLinks.ExactPath(trimmedPath)))
                {
                    var fileInfo = new FileInfo(Core.FileSystemLinks.ExactPath(trimmedPath));
                    totalBytes += fileInfo.Length;
                    itemTotal++;
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "AnalyzeList: Failed to analyze path: " + trimmedPath);
            }
        }

        if (callback != null)
        {
            var analyzeData = new ListEraseCallbackData
            {
                ProcessStep = ListEraseProcessingStep.EnumComplete,
                IsStepChange = true,
                TotalBytesAnalyze = totalBytes,
                ItemTotal = itemTotal,
                Progress = 100
            };
            callback(analyzeData);
        }

        return true;
    }

    private static ListEraseCallbackData ItemError(string path, uint win32Error, int itemCurrent, int itemTotal) => new()
    {
        ProcessStep = ListEraseProcessingStep.Erase,
        ItemName = path,
        ItemCurrent = itemCurrent,
        ItemTotal = itemTotal,
        IsItemFound = true,
        IsErrorOccurred = true,
        Win32Error = win32Error,
    };

    internal static string? TrimListPath(string? path)
    {
        if (path == null) return null;
        return Path.TrimEndingDirectorySeparator(path.TrimStart().TrimEnd('\r', '\n').TrimStart('"'));
    }

    public static bool RunList(string[] list, EraseMethod method, bool analyzeOnly, ListCallback? callback, bool followLinks = false, bool force = false)
    {
        CallbackHandler callbackHandler = new()
        {
            callback = callback
        };

        if (analyzeOnly)
        {
            return AnalyzeList(list, callbackHandler.callback, followLinks);
        }

        if (!EraseMethodInfo.IsDefined(method))
        {
            Internals.Log?.Error($"RunList: unknown erase method {(int)method}, nothing erased");
            return false;
        }

        if (list.Length == 0)
            return false;

        var safeEraseCore = new SafeEraseCore();

        callbackHandler.currentItem = 0;
        callbackHandler.totalItems = list.Length;

        bool result = true;
        callbackHandler.cancelled = false;

        callbackHandler.CallCallback(new ListEraseCallbackData
        {
            ProcessStep = ListEraseProcessingStep.RunStart,
            IsStepChange = true,
            ItemTotal = callbackHandler.totalItems
        });

        foreach (var item in list)
        {
            if (callbackHandler.cancelled)
            {
                result = false;
                break;
            }

            var trimmedPath = TrimListPath(item);
            if (string.IsNullOrEmpty(trimmedPath)) continue;

            callbackHandler.currentItem++;

            // Forced (SafeEraseCmd's --force), a protected location is erased too
            if (!force && Configuration.ProtectedLocations.IsProtected(trimmedPath))
            {
                Internals.Log?.Error("RunList: refused, a protected folder: " + trimmedPath);
                callbackHandler.CallCallback(ItemError(trimmedPath, ErrorProtectedLocation, callbackHandler.currentItem, callbackHandler.totalItems));
                result = false;
                continue;
            }

            if (!Configuration.CommandLinePaths.IsUsable(trimmedPath, force))
            {
                Internals.Log?.Error("RunList: refused, not a complete path or a root: " + trimmedPath);
                callbackHandler.CallCallback(ItemError(trimmedPath, ErrorBadPathName, callbackHandler.currentItem, callbackHandler.totalItems));
                result = false;
                continue;
            }

            var path = FileSystemLinks.ExactPath(trimmedPath);

            try
            {
                bool itemResult = false;

                if (Directory.Exists(path))
                {
                    itemResult = SafeEraseCore.WipeDirectory(trimmedPath, method, callbackHandler.DirectoryEraseCallback, followLinks);
                }
                else if (File.Exists(path))
                {
                    itemResult = SafeEraseCore.WipeFile(trimmedPath, method, callbackHandler.FileEraseCallback);
                }
                else
                {
                    Internals.Log?.Warning("RunList: Item not found, skipped: " + trimmedPath);
                    callbackHandler.CallCallback(ItemError(trimmedPath, ErrorFileNotFound, callbackHandler.currentItem, callbackHandler.totalItems));
                }

                if (!itemResult)
                    result = false;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "RunList: Failed to process item: " + trimmedPath);
                callbackHandler.CallCallback(ItemError(trimmedPath, GetWin32Error(ex), callbackHandler.currentItem, callbackHandler.totalItems));
                result = false;
            }
        }

        if (callbackHandler.callback != null)
        {
            var doneData = new ListEraseCallbackData
            {
                ProcessStep = ListEraseProcessingStep.RunComplete,
                IsStepChange = true,
                Progress = 100
            };
            callbackHandler.callback(doneData);
        }

        return result;
    }

    public static bool ProcessTrash(string userSid, EraseMethod method, bool analyzeOnly, ListCallback? callback)
    {
        if (!TrashOwner.IsValid(userSid))
        {
            Internals.Log?.Error("ProcessTrash: refused, no SID: '" + userSid + "'");
            return false;
        }

        callback?.Invoke(new ListEraseCallbackData
        {
            ProcessStep = ListEraseProcessingStep.EnumStart,
            IsStepChange = true,
        });

        var enumCancelled = false;
        var files = ListTrashFiles(userSid, false, (found, _) =>
        {
            var keepGoing = callback?.Invoke(new ListEraseCallbackData
            {
                ProcessStep = ListEraseProcessingStep.Enum,
                ItemTotal = found,
            }) ?? true;
            enumCancelled = !keepGoing;
            return keepGoing;
        });

        if (enumCancelled)
            return false;

        if (!analyzeOnly)
            callback?.Invoke(new ListEraseCallbackData
            {
                ProcessStep = ListEraseProcessingStep.EnumComplete,
                IsStepChange = true,
                ItemTotal = files.Length,
            });

        if (files.Length == 0)
            return true;

        return RunList(files, method, analyzeOnly, callback, followLinks: false);
    }

    public delegate bool MoveCallback(ListMoveCallbackData data);

    public struct ListMoveCallbackData
    {
        public ListMoveCallbackData()
        {
        }

        /// <summary>
        /// True if new step of processing started.
        /// </summary>
        public bool IsStepChange { get; set; }
        /// <summary>
        /// The function current processing step.
        /// </summary>
        public ListMoveProcessingStep ProcessStep { get; set; }
        /// <summary>
        /// True if an item has been erased. File or directory, check IsDirectory for item type.
        /// </summary>
        public bool IsItemDone { get; set; }
        /// <summary>
        /// The ms executed on the last item.
        /// </summary>
        public long ItemDoneTime { get; set; }
        /// <summary>
        /// The bytes erased by last item.
        /// Note: The size is real total size of erased files, not including any other files erased by auto_fix.
        /// </summary>
        public long ItemDoneSize { get; set; }
        /// <summary>
        /// Items erased in this callback; file or directory, check IsDirectory for item type.
        /// </summary>
        public string? ItemDoneName { get; set; } = string.Empty;
        /// <summary>
        /// The total bytes in all files that identified on Analyze. This function may unable to analyze some kind of item like file on network.
        /// </summary>
        public long TotalBytesAnalyze { get; set; }
        /// <summary>
        /// The total bytes erased at the time.
        /// </summary>
        public long TotalBytesErase { get; set; }
        /// <summary>
        /// The current erasure item (file/directory) processed.
        /// </summary>
        public int ItemCurrent { get; set; }
        /// <summary>
        /// The total number of erasure items (files/directories) in the queue.
        /// </summary>
        public int ItemTotal { get; set; }
        /// <summary>
        /// The current algorithm overwrite pass. @see ISafeErase interface for more info about overwriting.
        /// </summary>
        public int PassCurrent { get; set; }
        /// <summary>
        /// The toal number of passes. @see ISafeErase interface for more info about overwriting passes.
        /// </summary>
        public int PassTotal { get; set; }
        /// <summary>
        /// The estimated time to complete this processing function left by ms.
        /// Note: this value calculated for estimation purpose only, it may or may not accurate under some conditions.
        /// </summary>
        public int TimeRemaining { get; set; }
        /// <summary>
        /// Progress status of the currently enumerated/processed file between 0 and 100 percent.
        /// </summary>
        public int Progress { get; set; }
        /// <summary>
        /// True if any error occurred both Win32 or internal on the current processing function.
        /// </summary>
        public bool IsErrorOccurred { get; set; }
        /// <summary>
        /// Erasure Win32 error code on the current processing function. Call GetWin32ApiErrorDesc function to know the error details.
        /// </summary>
        public uint SafeEraseError { get; set; }
        /// <summary>
        /// System Win32 error code on the current processing function. Call GetLastError function to know the error details.
        /// </summary>
        public uint Win32Error { get; set; }
    }

    private sealed class MoveCallbackHandler
    {
        public MoveCallback? callback;
        public bool cancelled;
        public int currentItem;
        public int totalItems;

        internal bool CallCallback(ListMoveCallbackData data)
        {
            if (callback != null && !callback(data))
                cancelled = true;

            return !cancelled;
        }

        internal bool MoveProgress(CoreEraseProgressData data, string trimmedPath) => CallCallback(new ListMoveCallbackData
        {
            ProcessStep = ListMoveProcessingStep.Move,
            ItemCurrent = currentItem,
            ItemTotal = totalItems,
            PassCurrent = data.PassCurrent,
            PassTotal = data.PassTotal,
            Progress = data.Progress,
            IsItemDone = data.IsItemDone && !data.IsError,
            ItemDoneName = string.IsNullOrEmpty(data.ItemName) ? trimmedPath : data.ItemName,
            ItemDoneSize = data.ItemDoneSize,
            IsErrorOccurred = data.IsError,
            Win32Error = (uint)data.Win32Error
        });
    }

    public static bool MoveFiles(string[] list, string target, EraseMethod method, MoveCallback? callback)
    {
        MoveCallbackHandler callbackHandler = new()
        {
            callback = callback
        };

        if (!EraseMethodInfo.IsDefined(method))
        {
            Internals.Log?.Error($"MoveFiles: unknown erase method {(int)method}, nothing moved");
            return false;
        }

        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target) || Configuration.CommandLinePaths.IsDevicePath(target))
        {
            Internals.Log?.Error("MoveFiles: refused, not a complete target path: " + target);
            return false;
        }

        if (!Directory.Exists(target))
        {
            try
            {
                Directory.CreateDirectory(target);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "MoveFiles: Failed to create target directory: " + target);
                return false;
            }
        }

        if (list.Length == 0)
            return false;

        var safeEraseCore = new SafeEraseCore();

        callbackHandler.currentItem = 0;
        callbackHandler.totalItems = list.Length;

        bool result = true;
        callbackHandler.cancelled = false;

        callbackHandler.CallCallback(new ListMoveCallbackData
        {
            ProcessStep = ListMoveProcessingStep.RunStart,
            IsStepChange = true,
            ItemTotal = callbackHandler.totalItems
        });

        foreach (var item in list)
        {
            if (callbackHandler.cancelled)
            {
                result = false;
                break;
            }

            var trimmedPath = item.Trim();
            if (string.IsNullOrEmpty(trimmedPath)) continue;

            callbackHandler.currentItem++;

            if (!Configuration.CommandLinePaths.IsUsable(trimmedPath))
            {
                Internals.Log?.Error("MoveFiles: refused, not a complete path, a root or a protected folder: " + trimmedPath);
                result = false;
                continue;
            }

            try
            {
                // Copying into the target before the erasure checks that the copy has been made:
                // a failed copy keeps the original instead of erasing it.
                if (LinkTargetPolicy.IsSameOrBelow(target, trimmedPath))
                    throw new IOException($"The target folder {target} lies in {trimmedPath}; it is not moved.");

                if (File.Exists(trimmedPath))
                {
                    CopyVerified(trimmedPath, Path.Combine(target, Path.GetFileName(trimmedPath)));

                    if (!SafeEraseCore.WipeFile(trimmedPath, method, data => callbackHandler.MoveProgress(data, trimmedPath)))
                        result = false;
                }
                else if (Directory.Exists(trimmedPath))
                {
                    string targetPath = Path.Combine(target, new DirectoryInfo(trimmedPath).Name);

                    if (Directory.Exists(targetPath) || File.Exists(targetPath))
                        throw new IOException(targetPath + " already exists; " + trimmedPath + " is not moved.");

                    CopyDirectoryVerified(trimmedPath, targetPath);

                    if (!SafeEraseCore.WipeDirectory(trimmedPath, method, data => callbackHandler.MoveProgress(data, trimmedPath), false))
                        result = false;
                }
                else
                {
                    callbackHandler.CallCallback(MoveError(trimmedPath, ErrorFileNotFound, callbackHandler.currentItem, callbackHandler.totalItems));
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "MoveFiles: Failed to process item: " + trimmedPath);
                callbackHandler.CallCallback(MoveError(trimmedPath, GetWin32Error(ex), callbackHandler.currentItem, callbackHandler.totalItems));
                result = false;
            }
        }

        if (callbackHandler.callback != null)
        {
            var doneData = new ListMoveCallbackData
            {
                ProcessStep = ListMoveProcessingStep.RunComplete,
                IsStepChange = true,
                Progress = 100
            };
            callbackHandler.callback(doneData);
        }

        return result;
    }

    private static ListMoveCallbackData MoveError(string path, uint win32Error, int itemCurrent, int itemTotal) => new()
    {
        ProcessStep = ListMoveProcessingStep.Move,
        ItemDoneName = path,
        ItemCurrent = itemCurrent,
        ItemTotal = itemTotal,
        IsErrorOccurred = true,
        Win32Error = win32Error,
    };

    // Before the original is erased, the copy is read back in full: a failed copy leaves the
    // original as it is.
    internal static void CopyVerified(string source, string destination)
    {
        File.Copy(source, destination, overwrite: false);

        using (var reader = new FileStream(destination, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            reader.Flush(flushToDisk: true);

        using var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var copyStream = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read);

        if (sourceStream.Length != copyStream.Length
            || !SHA256.HashData(sourceStream).AsSpan().SequenceEqual(SHA256.HashData(copyStream)))
            throw new IOException($"The copy of {source} differs from the original; the original is not erased.");
    }

    internal static void CopyDirectoryVerified(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
            CopyVerified(file, Path.Combine(destDir, Path.GetFileName(file)));

        foreach (var subDir in new DirectoryInfo(sourceDir).EnumerateDirectories())
        {
            if (Core.FileSystemLinks.IsLink(subDir))
            {
                Internals.Log?.Info("CopyDirectoryVerified: link not followed: " + subDir.FullName);
                continue;
            }

            CopyDirectoryVerified(subDir.FullName, Path.Combine(destDir, subDir.Name));
        }
    }

    #endregion

    #region Physical Disk operations

    public enum BusType
    {
        USB = 0,
        Sd = 1,
        Mmc = 2,
        FileBackedVirtual = 3,
        Legacy = 4,
        Unknown = 5,
        SCSI = Legacy,
        IDE = Legacy,
        IEEE1394 = Legacy,
        SATA = Legacy,
        NVMe = Legacy
    }

    public enum DiskType
    {
        Unknown,
        Hard,
        Floppy,
        SSD
    }

    public delegate bool DiskCallback(DiskEraseCallbackData data);

    public struct DiskEraseCallbackData
    {
        /// <summary>
        /// The current disk identifier reported by the callback.
        /// </summary>
        public int DiskId { get; set; }
        /// <summary>
        /// The current disk region identifier reported by the callback.
        /// </summary>
        public int RegionId { get; set; }
        /// <summary>
        /// The current disk region sector processed.
        /// </summary>
        public long SectorCurrent { get; set; }
        /// <summary>
        /// The total number of disk region sectors should be processed.
        /// </summary>
        public long SectorTotal { get; set; }
        /// <summary>
        /// The total disk region bytes that identified on Analyze.
        /// Note: this value is identical to the actual disk region bytes found on the PC by the analyze operation.
        /// </summary>
        public long TotalBytesAnalyze { get; set; }
        /// <summary>
        /// The total bytes erased at the time.
        /// </summary>
        public long TotalBytesErase { get; set; }
        /// <summary>
        /// The current algorithm overwrite pass. @see ISafeErase interface for more info about overwriting.
        /// </summary>
        public int PassCurrent { get; set; }
        /// <summary>
        /// The toal number of passes. @see ISafeErase interface for more info about overwriting passes.
        /// </summary>
        public int PassTotal { get; set; }
        /// <summary>
        /// The estimated time to complete this processing function left by ms.
        /// Note: this value calculated for estimation purpose only, it may or may not accurate under some conditions.
        /// </summary>
        public int TimeRemaining { get; set; }
        /// <summary>
        /// Progress status of the currently enumerated/processed file between 0 and 100 percent.
        /// </summary>
        public int Progress { get; set; }
        /// <summary>
        /// True if any error occurred both Win32 or internal on the current processing function.
        /// </summary>
        public bool IsErrorOccurred { get; set; }
        /// <summary>
        /// Erasure Win32 error code on the current processing function. Call GetWin32ApiErrorDesc function to know the error details.
        /// </summary>
        public uint SafeEraseError { get; set; }
        /// <summary>
        /// System Win32 error code on the current processing function. Call GetLastError function to know the error details.
        /// </summary>
        public uint Win32Error { get; set; }
        /// <summary>
        /// True if the operation finished, including the formatting after the erase.
        /// </summary>
        public bool Done { get; set; }
        /// <summary>
        /// The new file system initialised after a complete erase; null on phases of an ongoing erase.
        /// </summary>
        public Core.DiskFormatResult? Format { get; set; }
    }

    public class DriveProperty
    {
        /// <summary>
        /// The identified device type of the disk.
        /// </summary>
        [JsonProperty("Type")]
        public DiskType Type { get; set; }
        /// <summary>
        /// The identified transport type of the disk device.
        /// </summary>
        [JsonProperty("BusType")]
        public BusType BusType { get; set; }
        /// <summary>
        /// The raw Windows STORAGE_BUS_TYPE value of the disk, beyond the coarse BusType above.
        /// </summary>
        [JsonProperty("StorageBusType")]
        public int StorageBusType { get; set; }
        /// <summary>
        /// True if the device reports removable media (card-reader slots and the like).
        /// </summary>
        [JsonProperty("RemovableMedia")]
        public bool RemovableMedia { get; set; }
        /// <summary>
        /// True if the device reports hot-plug capability.
        /// </summary>
        [JsonProperty("DeviceHotplug")]
        public bool DeviceHotplug { get; set; }
        /// <summary>
        /// The logical sectors (blocks) size for the format on this disk.
        /// </summary>
        [JsonProperty("LogicalSectorSize")]
        public int LogicalSectorSize { get; set; }
        /// <summary>
        /// The total disk size.
        /// </summary>
        [JsonProperty("Size")]
        public long Size { get; set; }
        /// <summary>
        /// The current disk number.
        /// </summary>
        [JsonProperty("DiskNumber")]
        public uint DiskNumber { get; set; }
        /// <summary>
        /// The current disk device path.
        /// </summary>
        [JsonProperty("FileName")]
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// The current disk vendor name.
        /// </summary>
        [JsonProperty("VendorName")]
        public string VendorName { get; set; } = string.Empty;
        /// <summary>
        /// The disk manufacturer reported by WMI.
        /// </summary>
        [JsonProperty("Manufacturer")]
        public string Manufacturer { get; set; } = string.Empty;
        /// <summary>
        /// The current disk model name.
        /// </summary>
        [JsonProperty("Model")]
        public string Model { get; set; } = string.Empty;
        /// <summary>
        /// The current disk serial number.
        /// </summary>
        [JsonProperty("SerialNumber")]
        public string SerialNumber { get; set; } = string.Empty;
        /// <summary>
        /// The disk WMI UniqueId.
        /// </summary>
        [JsonProperty("UniqueId")]
        public string UniqueId { get; set; } = string.Empty;
        /// <summary>
        /// The GPT disk GUID (upper case) or, when there is none, the MBR signature (MBR:XXXXXXXX).
        /// </summary>
        [JsonProperty("LayoutId")]
        public string LayoutId { get; set; } = string.Empty;
        /// <summary>
        /// The current disk revision (firmware version).
        /// </summary>
        [JsonProperty("Revision")]
        public string Revision { get; set; } = string.Empty;
        /// <summary>
        /// True if the device contains boot disk.
        /// </summary>
        [JsonProperty("IsBoot")]
        public bool IsBoot { get; set; }
        /// <summary>
        /// True if the device contains system disk.
        /// </summary>
        [JsonProperty("IsSystem")]
        public bool IsSystem { get; set; }
        /// <summary>
        /// The total disk regions found on this disk.
        /// Note: the 'free' (not used) region is a region by itself in this aspect.
        /// </summary>
        [JsonProperty("Regions")]
        public List<RegionProperty> Regions { get; set; } = new();
        /// <summary>
        /// The partition types (GPT type / MBR type) of the disk's partitions.
        /// </summary>
        [JsonProperty("Partitions")]
        public List<PartitionTypeInfo> Partitions { get; set; } = new();
    }

    public class RegionProperty
    {
        /// <summary>
        /// The identified parition type of the disk region.
        /// </summary>
        [JsonProperty("Type")]
        public RegionType Type { get; set; }
        /// <summary>
        /// The device path of the region.
        /// </summary>
        [JsonProperty("DeviceName")]
        public string DeviceName { get; set; } = string.Empty;
        /// <summary>
        /// The volume path of the region.
        /// </summary>
        [JsonProperty("VolumeName")]
        public string VolumeName { get; set; } = string.Empty;
        /// <summary>
        /// The volume label for the partition.
        /// Note: maximum length is 33 (bytes) + null-terminator.
        /// </summary>
        [JsonProperty("Label")]
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// The file system (NTFS, FAT32...) on the volume.
        /// </summary>
        [JsonProperty("FileSystem")]
        public string FileSystem { get; set; } = string.Empty;
        /// <summary>
        /// The drivel letter for the region. Zero if not mounted.
        /// </summary>
        [JsonProperty("DriveLetter")]
        public ushort DriveLetter { get; set; }
        /// <summary>
        /// The starting disk region sector. i.e. partition offset.
        /// </summary>
        [JsonProperty("Start")]
        public long Start { get; set; }
        /// <summary>
        /// The total disk region size in bytes.
        /// </summary>
        [JsonProperty("Size")]
        public long Size { get; set; }
        /// <summary>
        /// Free space on the volume in bytes (Size - Freespace = used space)
        /// </summary>
        [JsonProperty("Freespace")]
        public long Freespace { get; set; }
        /// <summary>
        /// The disk region identifer (partition number).
        /// </summary>
        [JsonProperty("RegionId")]
        public uint RegionId { get; set; }
        /// <summary>
        /// True if the partition is active.
        /// </summary>
        [JsonProperty("IsActive")]
        public bool IsActive { get; set; }
        /// <summary>
        /// True if the partition is contain system files.
        /// </summary>
        [JsonProperty("IsSystem")]
        public bool IsSystem { get; set; }
        /// <summary>
        /// True if the volume holds a page file in use.
        /// </summary>
        [JsonProperty("HasPageFile")]
        public bool HasPageFile { get; set; }
        /// <summary>
        /// True if the region has file system that can be erased in offline state only.
        /// </summary>
        [JsonProperty("DestructiblyOfflineOnly")]
        public bool DestructiblyOfflineOnly { get; set; }
        /// <summary>
        /// True if the system cannot lock the region for erasure.
        /// </summary>
        [JsonProperty("IsIndestructible")]
        public bool IsIndestructible { get; set; }
        /// <summary>
        /// The MBR partition type byte (0x00..0xFF, see WMI Win32_DiskPartition MbrType).
        /// </summary>
        [JsonProperty("MbrType")]
        public int MbrType { get; set; }
        /// <summary>
        /// The GPT partition type as a braced lower-case GUID string (see WMI Win32_DiskPartition GptType);
        /// empty for an MBR disk.
        /// </summary>
        [JsonProperty("GptType")]
        public string GptType { get; set; } = string.Empty;
        /// <summary>
        /// True if the volume holds a Windows installation (Windows\System32).
        /// </summary>
        [JsonProperty("ContainsWindows")]
        public bool ContainsWindows { get; set; }
    }

    public class PartitionTypeInfo
    {
        /// <summary>
        /// The partition (region) identifier.
        /// </summary>
        [JsonProperty("PartitionNumber")]
        public uint PartitionNumber { get; set; }
        /// <summary>
        /// The MBR partition type byte (0x00..0xFF, see WMI Win32_DiskPartition MbrType).
        /// </summary>
        [JsonProperty("MbrType")]
        public int MbrType { get; set; }
        /// <summary>
        /// The GPT partition type as a braced lower-case GUID string (see WMI Win32_DiskPartition GptType);
        /// empty for an MBR disk.
        /// </summary>
        [JsonProperty("GptType")]
        public string GptType { get; set; } = string.Empty;
        /// <summary>
        /// True if the partition is flagged active (bootable).
        /// </summary>
        [JsonProperty("IsActive")]
        public bool IsActive { get; set; }

        public static PartitionTypeInfo FromRegion(RegionProperty region) => new()
        {
            PartitionNumber = region.RegionId,
            GptType = region.GptType,
            MbrType = region.MbrType,
            IsActive = region.IsActive
        };
    }

    [Flags]
    public enum ListEraseProcessingStep
    {
        None = 0,
        RunStart = 0x1,
        Run = 0x2,
        RunComplete = 0x4,
        EnumStart = 0x10,
        Enum = 0x20,
        EnumComplete = 0x40,
        EraseStart = 0x100,
        Erase = 0x200,
        EraseComplete = 0x400
    }

    [Flags]
    public enum ListMoveProcessingStep
    {
        None = 0,
        RunStart = 0x1,
        Run = 0x2,
        RunComplete = 0x4,
        EnumStart = 0x10,
        Enum = 0x20,
        EnumComplete = 0x40,
        MoveStart = 0x100,
        Move = 0x200,
        MoveComplete = 0x400
    }

    public enum RegionType
    {
        Unknown = 0,
        Free = 1,
        Allocated = 2,
        WholeDisk = 3
    }

    public static bool EraseDisk(uint driveId, EraseMethod method, bool analyzeOnly, DiskCallback? callback, CancellationToken cancellationToken = default, EraseTargetIdentity? identity = null, bool formatAfterErase = false)
    {
        if (RefuseUnknownMethod(method, callback, (int)driveId, 0))
            return false;

        // collect info only
        if (analyzeOnly)
        {
            var property = GetDriveProperty(driveId);
            if (property == null)
                return false;

            callback?.Invoke(new DiskEraseCallbackData
            {
                DiskId = (int)driveId,
                TotalBytesAnalyze = (property.Size > long.MaxValue) ? long.MaxValue : property.Size,
                Progress = 100,
                Done = true,
            });

            return true;
        }

        if (!Configuration.ErasePolicy.IsAllowed(Configuration.ErasePolicy.Kind.TotalErase))
        {
            ReportProhibitedByPolicy(callback, driveId);
            return false;
        }

        // Read back right before the write: the cached identity must still be this disk's.
        var driveNow = ReadCurrentDrive(driveId);
        if (driveNow == null || (identity != null && !identity.MatchesDisk(driveNow)))
        {
            ReportTargetChanged(callback, driveId, 0, $"disk {driveId} is not the confirmed disk");
            return false;
        }

        if (BlockIfPartOfRunningSystem(driveNow, null, IsRecoveryEnvironment, callback, driveId))
            return false;

        FileStream? handle = null;

        try
        {
            handle = DiskManager.OpenPhysicalDrive(driveId, false);

            if (handle == null)
                return false;

            if (!IsOpenedDisk(handle, driveNow))
            {
                ReportTargetChanged(callback, driveId, 0, $"the device opened as disk {driveId} does not have the size of the confirmed disk");
                return false;
            }

            if (callback != null)
            {
                var keepGoing = callback(new DiskEraseCallbackData
                {
                    DiskId = (int)driveId,
                    SectorTotal = driveNow.Size / 512,
                    Progress = 0
                });

                if (!keepGoing)
                {
                    return false;
                }
            }

            DiskManager.ClearDisk(driveId, EraseTargetIdentity.Of(driveNow));

            var fillMethods = EraseMethodFactory.CreateFillMethods(method);

            var chunkSize = 65536;
            byte[] buffer = new byte[chunkSize];
            for (int pass = 0; pass < fillMethods.Count; pass++)
            {
                var fillMethod = fillMethods[pass];
                long sectorCurrent = 0;
                long sectorTotal = driveNow.Size / 512;
                int lastPercentage = -1;

                for (long offset = 0; offset < driveNow.Size; offset += buffer.Length)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return false;

                    int bytesToWrite = (int)Math.Min(buffer.Length, driveNow.Size - offset);

                    fillMethod.Fill(buffer, 0, bytesToWrite);

                    if (!DiskManager.WriteSectors(handle, buffer.Take(bytesToWrite).ToArray(), offset))
                        return false;

                    sectorCurrent += bytesToWrite / 512;
                    int percentage = (int)(((double)sectorCurrent / sectorTotal) * 1000);
                    if (callback != null && percentage > lastPercentage)
                    {
                        lastPercentage = percentage;
                        var progress = (int)(((double)sectorCurrent / sectorTotal) * 100);

                        var keepGoing = callback(new DiskEraseCallbackData
                        {
                            DiskId = (int)driveId,
                            SectorCurrent = sectorCurrent,
                            SectorTotal = sectorTotal,
                            PassCurrent = pass + 1,
                            PassTotal = fillMethods.Count,
                            Progress = progress
                        });

                        if (!keepGoing)
                        {
                            return false;
                        }
                    }
                }

                DiskManager.FlushDrive(handle);
            }

            // The old file system is gone with the last pass; the handle is closed before formatting.
            handle.Dispose();
            handle = null;

            var format = FormatErasedDisk(driveId, driveNow, formatAfterErase, cancellationToken);

            if (callback != null)
            {
                callback(new DiskEraseCallbackData
                {
                    DiskId = (int)driveId,
                    Progress = 100,
                    Done = true,
                    Format = format
                });
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ReportDiskError(callback, (int)driveId, 0, ex);
            return false;
        }
        finally
        {
            handle?.Dispose();
        }
    }

    // After a complete erase: writes an empty file system when it was asked for and is allowed.
    private static Core.DiskFormatResult? FormatErasedDisk(uint driveId, DriveProperty drive, bool requested, CancellationToken cancellationToken)
    {
        if (!requested)
            return null;

        if (!Core.DiskFormatPolicy.ShouldFormat(requested, false, IsRecoveryEnvironment, drive.IsBoot || drive.IsSystem, !cancellationToken.IsCancellationRequested))
        {
            Internals.Log?.Info($"Disk {driveId}: not formatted after the erase (rescue environment, disk of the running Windows or cancelled)");
            return null;
        }

        var busType = Utilities.DiskClassification.Classify(drive.StorageBusType, drive.BusType, drive.RemovableMedia);
        var plan = Core.DiskFormatPolicy.Plan(busType, drive.Size);

        try
        {
            return Core.DiskFormatter.InitializeAndFormat(driveId, plan, EraseTargetIdentity.Of(drive).WithoutLayout());
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, $"Disk {driveId}: formatting after the erase failed");
            return Core.DiskFormatResult.Failed(plan, ex.Message);
        }
    }

    // Refused before any handle is opened or anything is written.
    internal static bool RefuseUnknownMethod(EraseMethod method, DiskCallback? callback, int driveId, int regionId)
    {
        if (EraseMethodInfo.IsDefined(method))
            return false;

        ReportDiskError(callback, driveId, regionId, new System.ComponentModel.Win32Exception(ErrorInvalidParameter, $"Unknown erase method {(int)method}"));
        return true;
    }

    // Logs why the wiping stopped and reports it to the caller with its Win32 error.
    public static void ReportDiskError(DiskCallback? callback, int driveId, int regionId, Exception ex)
    {
        uint error = GetWin32Error(ex);
        Internals.Log?.Error(ex, "Erasing disk {0} region {1} failed, Win32 error {2}", driveId, regionId, error);

        try
        {
            callback?.Invoke(new DiskEraseCallbackData
            {
                DiskId = driveId,
                RegionId = regionId,
                IsErrorOccurred = true,
                Win32Error = error
            });
        }
        catch (Exception callbackException)
        {
            Internals.Log?.Error(callbackException, "Reporting the error of disk {0} failed", driveId);
        }
    }

    // True when running in a rescue environment.
    private static bool IsRecoveryEnvironment =>
        Configuration.SharedConfig.IsFortressMode || Configuration.SharedConfig.IsBlueCon;

    // Right before the write: the cached identity may be minutes old, so the drives are read again.
    private static DriveProperty? ReadCurrentDrive(uint driveId)
    {
        RefreshDrives();
        return _driveCache.TryGetValue(driveId, out var property) ? property : null;
    }

    private static bool IsOpenedDisk(FileStream handle, DriveProperty drive)
    {
        var length = DiskManager.GetDiskLength(handle);
        if (length == drive.Size)
            return true;

        // A different length means a different device behind the handle.
        Internals.Log?.Warning("Disk {0}: the opened device has {1} bytes, the disk {2} bytes", drive.DiskNumber, length, drive.Size);
        return false;
    }

    private static void ReportProhibitedByPolicy(DiskCallback? callback, uint driveId)
    {
        Internals.Log?.Warning($"Not erasing disk {driveId}: prohibited by policy (AllowTotalErase)");

        try
        {
            callback?.Invoke(new DiskEraseCallbackData
            {
                DiskId = (int)driveId,
                IsErrorOccurred = true,
                Win32Error = ErrorProhibitedByPolicy
            });
        }
        catch (Exception callbackException)
        {
            Internals.Log?.Error(callbackException, "Reporting the prohibited erase of disk {0} failed", driveId);
        }
    }

    private static void ReportTargetChanged(DiskCallback? callback, uint driveId, uint regionNumber, string reason)
    {
        Internals.Log?.Warning($"Not erasing disk {driveId} region {regionNumber}: {reason}");

        try
        {
            callback?.Invoke(new DiskEraseCallbackData
            {
                DiskId = (int)driveId,
                RegionId = (int)regionNumber,
                IsErrorOccurred = true,
                Win32Error = ErrorTargetChanged
            });
        }
        catch (Exception callbackException)
        {
            Internals.Log?.Error(callbackException, "Reporting the changed disk {0} failed", driveId);
        }
    }

    internal static bool BlockIfPartOfRunningSystem(DriveProperty drive, uint? regionNumber, bool isRecoveryEnvironment, DiskCallback? callback, uint driveId)
    {
        if (!OperatingSystemDetection.CheckErase(drive, regionNumber, isRecoveryEnvironment).IsRunningSystem)
            return false;

        Internals.Log?.Warning($"Not erasing disk {driveId} region {regionNumber?.ToString() ?? "-"}: part of the running Windows");

        try
        {
            callback?.Invoke(new DiskEraseCallbackData
            {
                DiskId = (int)driveId,
                RegionId = (int)(regionNumber ?? 0),
                IsErrorOccurred = true,
                Win32Error = ErrorPartOfRunningSystem
            });
        }
        catch (Exception callbackException)
        {
            Internals.Log?.Error(callbackException, "Reporting the blocked erase of disk {0} failed", (object)driveId);
        }

        return true;
    }

    public static uint GetWin32Error(Exception ex)
    {
        if (ex is Win32Exception win32Ex)
            return (uint)win32Ex.NativeErrorCode;

        uint hresult = (uint)ex.HResult;
        if ((hresult & 0xFFFF0000u) == 0x80070000u)
            return hresult & 0xFFFF;

        return 31; // ERROR_GEN_FAILURE
    }

    public static bool EraseRegion(uint driveId, uint regionNumber, EraseMethod method, bool analyzeOnly, DiskCallback? callback, CancellationToken cancellationToken = default, EraseTargetIdentity? identity = null)
    {
        if (RefuseUnknownMethod(method, callback, (int)driveId, (int)regionNumber))
            return false;

        // A confirmed partition is looked up by its identity, otherwise by the region number in the cache.
        var region = identity?.HasPartition == true ? identity.FindPartition(GetDriveProperty(driveId)) : GetRegionProperty(driveId, regionNumber);

        if (analyzeOnly)
        {
            if (region == null)
                return false;

            callback?.Invoke(new DiskEraseCallbackData
            {
                DiskId = (int)driveId,
                RegionId = (int)regionNumber,
                TotalBytesAnalyze = region.Size,
                Progress = 100,
                Done = true,
            });

            return true;
        }

        // Read back right before the write: the cached identity may be minutes old.
        // Refused here means no write on the sectors: the disk is not the one the operator confirmed (cable changed,
        // replug, re-numbering) or its layout has changed.
        var cachedDrive = region != null ? GetDriveProperty(driveId) : null;
        var driveNow = ReadCurrentDrive(driveId);

        identity ??= (region != null && cachedDrive != null) ? EraseTargetIdentity.Of(cachedDrive, region) : null;

        // A partition identity belongs to the disk by the layout: what sits at its confirmed offset when the disk is read back,
        // not the index of a layout read earlier.
        region = identity?.MatchesDisk(driveNow) == true ? identity.FindPartition(driveNow) : null;

        if (driveNow == null || region == null || region.Start + region.Size > driveNow.Size)
        {
            ReportTargetChanged(callback, driveId, regionNumber, "the confirmed partition is not on this disk any more");
            return false;
        }

        if (BlockIfPartOfRunningSystem(driveNow, region.RegionId, IsRecoveryEnvironment, callback, driveId))
            return false;

        FileStream? handle = null;
        try
        {
            handle = DiskManager.OpenPhysicalDrive(driveId, false);

            if (handle == null)
                return false;

            if (!IsOpenedDisk(handle, driveNow))
            {
                ReportTargetChanged(callback, driveId, regionNumber, $"the device opened as disk {driveId} does not have the size of the confirmed disk");
                return false;
            }

            if (region.Type == RegionType.Allocated && !DiskManager.RemovePartition(driveId, region.Start, region.Size))
                Internals.Log?.Warning("Partition at offset {0} of disk {1} was not removed; writing its area anyway", region.Start, driveId);

            uint bytesPerSector = 512;

            if (callback != null)
            {
                callback(new DiskEraseCallbackData
                {
                    DiskId = (int)driveId,
                    RegionId = (int)regionNumber,
                    SectorTotal = region.Size / bytesPerSector,
                    TotalBytesErase = region.Size,
                    Progress = 0
                });
            }

            var fillMethods = EraseMethodFactory.CreateFillMethods(method);

            bool result = WipeDiskRegion(handle, region.Start, region.Size, bytesPerSector, fillMethods, (int)driveId, (int)regionNumber, callback, cancellationToken);

            if (result && callback != null)
            {
                var progressData = new DiskEraseCallbackData
                {
                    DiskId = (int)driveId,
                    RegionId = (int)regionNumber,
                    Progress = 100,
                    Done = true
                };
                callback(progressData);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ReportDiskError(callback, (int)driveId, (int)regionNumber, ex);
            return false;
        }
        finally
        {
            handle?.Dispose();
        }
    }

    #endregion

    #region Free Space Erasure

    public delegate bool FreeSpaceCallback(FreeSpaceWipingCallbackData data);

    [Flags]
    public enum FreeSpaceWipingProcessingStep
    {
        None = 0,

        RunStart = 0x1,
        Run = 0x2,
        RunComplete = 0x4,

        ClusterTipStartEnum = 0x10,
        ClusterTipEnum = 0x200000,
        ClusterTipCompleteEnum = 0x40,
        ClusterTipStartErase = 0x20,
        ClusterTipErase = 0x100000,
        ClusterTipCompleteErase = 0x80,

        FATStartEnum = 0x100,
        FATEnum = 0x800000,
        FATCompleteEnum = 0x200,
        FATStartErase = 0x400,
        FATErase = 0x400000,
        FATCompleteErase = 0x800,

        MFTStartEnum = 0x1000,
        MFTEnum = 0x2000000,
        MFTCompleteEnum = 0x2000,
        MFTStartErase = 0x4000,
        MFTErase = 0x1000000,
        MFTCompleteErase = 0x8000,

        FreeSpaceStartEnum = 0x10000,
        FreeSpaceEnum = 0x8000000,
        FreeSpaceCompleteEnum = 0x20000,
        FreeSpaceStartErase = 0x40000,
        FreeSpaceErase = 0x4000000,
        FreeSpaceCompleteErase = 0x80000
    }

    public struct FreeSpaceWipingCallbackData
    {
        private int _diskId;
        private int _regionId;
        private bool _checkForCancelOnly;
        private bool _isStepChange;
        private FreeSpaceWipingProcessingStep _processStep;
        private string _clusterTipFileName = string.Empty;
        private long _clusterTipFileCurrent;
        private long _clusterTipFileTotal;
        private long _freeFSRecordCurrent;
        private long _freeFSRecordTotal;
        private long _fsRecordTotal;
        private long _freeFSTotalBytesErase;
        private long _freeClusterCurrent;
        private long _freeClusterTotal;
        private long _freeClusterTotalBytesErase;
        private long _totalBytesAnalyze;
        private long _totalBytesErase;
        private int _passCurrent;
        private int _passTotal;
        private int _timeRemaining;
        private int _progress;
        private bool _isErrorOccurred;
        private uint _safeEraseError;
        private uint _win32Error;

        public FreeSpaceWipingCallbackData()
        {
        }

        public int DiskId { readonly get { return _diskId; } set { _diskId = value; } }

        public int RegionId { readonly get { return _regionId; } set { _regionId = value; } }

        public bool CheckForCancelOnly { readonly get { return _checkForCancelOnly; } set { _checkForCancelOnly = value; } }

        public bool IsStepChange { readonly get { return _isStepChange; } set { _isStepChange = value; } }

        public FreeSpaceWipingProcessingStep ProcessStep { readonly get { return _processStep; } set { _processStep = value; } }

        public string ClusterTipFileName { readonly get { return _clusterTipFileName; } set { _clusterTipFileName = value; } }

        public long ClusterTipFileCurrent { readonly get { return _clusterTipFileCurrent; } set { _clusterTipFileCurrent = value; } }

        public long ClusterTipFileTotal { readonly get { return _clusterTipFileTotal; } set { _clusterTipFileTotal = value; } }

        public long FreeFSRecordCurrent { readonly get { return _freeFSRecordCurrent; } set { _freeFSRecordCurrent = value; } }

        public long FreeFSRecordTotal { readonly get { return _freeFSRecordTotal; } set { _freeFSRecordTotal = value; } }

        public long FSRecordTotal { readonly get { return _fsRecordTotal; } set { _fsRecordTotal = value; } }

        public long FreeFSTotalBytesErase { readonly get { return _freeFSTotalBytesErase; } set { _freeFSTotalBytesErase = value; } }

        public long FreeClusterCurrent { readonly get { return _freeClusterCurrent; } set { _freeClusterCurrent = value; } }

        public long FreeClusterTotal { readonly get { return _freeClusterTotal; } set { _freeClusterTotal = value; } }

        public long FreeClusterTotalBytesErase { readonly get { return _freeClusterTotalBytesErase; } set { _freeClusterTotalBytesErase = value; } }

        public long TotalBytesAnalyze { readonly get { return _totalBytesAnalyze; } set { _totalBytesAnalyze = value; } }

        public long TotalBytesErase { readonly get { return _totalBytesErase; } set { _totalBytesErase = value; } }

        public int PassCurrent { readonly get { return _passCurrent; } set { _passCurrent = value; } }

        public int PassTotal { readonly get { return _passTotal; } set { _passTotal = value; } }

        public int TimeRemaining { readonly get { return _timeRemaining; } set { _timeRemaining = value; } }

        public int Progress { readonly get { return _progress; } set { _progress = value; } }

        public bool IsErrorOccurred { readonly get { return _isErrorOccurred; } set { _isErrorOccurred = value; } }

        public uint SafeEraseError { readonly get { return _safeEraseError; } set { _safeEraseError = value; } }

        public uint Win32Error { readonly get { return _win32Error; } set { _win32Error = value; } }

        // Without a phase, a step is taken as one of the free space pass.
        public static FreeSpaceWipingProcessingStep MapProcessingStep(CoreEraseProgressData.ProcessingStep step)
            => MapProcessingStep(step, CoreEraseProgressData.FreeSpacePhase.FreeSpace, isNtfs: true);

        // The free space phase tells which target a shared step belongs to; the run steps map by the step alone.
        public static FreeSpaceWipingProcessingStep MapProcessingStep(CoreEraseProgressData.ProcessingStep step, CoreEraseProgressData.FreeSpacePhase phase, bool isNtfs) => step switch
        {
            CoreEraseProgressData.ProcessingStep.RunStart => FreeSpaceWipingProcessingStep.RunStart,
            CoreEraseProgressData.ProcessingStep.Run => FreeSpaceWipingProcessingStep.Run,
            CoreEraseProgressData.ProcessingStep.RunComplete => FreeSpaceWipingProcessingStep.RunComplete,

            _ => phase switch
            {
                CoreEraseProgressData.FreeSpacePhase.ClusterTips => step switch
                {
                    CoreEraseProgressData.ProcessingStep.EnumStart => FreeSpaceWipingProcessingStep.ClusterTipStartEnum,
                    CoreEraseProgressData.ProcessingStep.Enum => FreeSpaceWipingProcessingStep.ClusterTipEnum,
                    CoreEraseProgressData.ProcessingStep.EnumComplete => FreeSpaceWipingProcessingStep.ClusterTipCompleteEnum,
                    CoreEraseProgressData.ProcessingStep.EraseStart => FreeSpaceWipingProcessingStep.ClusterTipStartErase,
                    CoreEraseProgressData.ProcessingStep.Erase => FreeSpaceWipingProcessingStep.ClusterTipErase,
                    CoreEraseProgressData.ProcessingStep.EraseComplete => FreeSpaceWipingProcessingStep.ClusterTipCompleteErase,
                    _ => FreeSpaceWipingProcessingStep.None
                },

                // File system records are reported as MFT steps on NTFS and as FAT steps otherwise.
                CoreEraseProgressData.FreeSpacePhase.FileSystemRecords => isNtfs
                    ? step switch
                    {
                        CoreEraseProgressData.ProcessingStep.EraseStart => FreeSpaceWipingProcessingStep.MFTStartErase,
                        CoreEraseProgressData.ProcessingStep.Erase => FreeSpaceWipingProcessingStep.MFTErase,
                        CoreEraseProgressData.ProcessingStep.EraseComplete => FreeSpaceWipingProcessingStep.MFTCompleteErase,
                        _ => FreeSpaceWipingProcessingStep.None
                    }
                    : step switch
                    {
                        CoreEraseProgressData.ProcessingStep.EraseStart => FreeSpaceWipingProcessingStep.FATStartErase,
                        CoreEraseProgressData.ProcessingStep.Erase => FreeSpaceWipingProcessingStep.FATErase,
                        CoreEraseProgressData.ProcessingStep.EraseComplete => FreeSpaceWipingProcessingStep.FATCompleteErase,
                        _ => FreeSpaceWipingProcessingStep.None
                    },

                CoreEraseProgressData.FreeSpacePhase.FreeSpace => step switch
                {
                    CoreEraseProgressData.ProcessingStep.EraseStart => FreeSpaceWipingProcessingStep.FreeSpaceStartErase,
                    CoreEraseProgressData.ProcessingStep.Erase => FreeSpaceWipingProcessingStep.FreeSpaceErase,
                    CoreEraseProgressData.ProcessingStep.EraseComplete => FreeSpaceWipingProcessingStep.FreeSpaceCompleteErase,
                    _ => FreeSpaceWipingProcessingStep.None
                },

                _ => step switch
                {
                    CoreEraseProgressData.ProcessingStep.EraseStart => FreeSpaceWipingProcessingStep.RunStart,
                    CoreEraseProgressData.ProcessingStep.Erase => FreeSpaceWipingProcessingStep.Run,
                    CoreEraseProgressData.ProcessingStep.EraseComplete => FreeSpaceWipingProcessingStep.RunComplete,
                    _ => FreeSpaceWipingProcessingStep.None
                }
            }
        };

        // Fills the shared values and the counters that belong to the phase the engine reports.
        public static FreeSpaceWipingCallbackData FromEraseProgress(CoreEraseProgressData data, int diskId, int regionId, bool isNtfs)
        {
            var callbackData = new FreeSpaceWipingCallbackData
            {
                DiskId = diskId,
                RegionId = regionId,
                ProcessStep = MapProcessingStep(data.ProcessStep, data.Phase, isNtfs),
                IsStepChange = data.IsStepChange,
                Progress = data.Progress,
                PassCurrent = data.PassCurrent,
                PassTotal = data.PassTotal,
                TotalBytesErase = data.TotalBytesErase,
                IsErrorOccurred = data.IsError,
                Win32Error = (uint)data.Win32Error,
            };

            switch (data.Phase)
            {
                case CoreEraseProgressData.FreeSpacePhase.ClusterTips:
                    if (data.ProcessStep == CoreEraseProgressData.ProcessingStep.Erase)
                        callbackData.ClusterTipFileName = data.ItemName ?? string.Empty;

                    callbackData.ClusterTipFileCurrent = data.ItemCurrent;
                    callbackData.ClusterTipFileTotal = data.ItemTotal;
                    break;

                case CoreEraseProgressData.FreeSpacePhase.FreeSpace:
                    callbackData.FreeClusterTotalBytesErase = data.TotalBytesErase;
                    break;

                case CoreEraseProgressData.FreeSpacePhase.FileSystemRecords:
                    callbackData.FreeFSRecordCurrent = data.ItemCurrent;
                    callbackData.FreeFSRecordTotal = data.ItemTotal;
                    callbackData.FreeFSTotalBytesErase = data.ItemDoneSize;
                    break;

                default:
                    // Without a phase both byte counters are filled.
                    callbackData.FreeClusterTotalBytesErase = data.TotalBytesErase;
                    callbackData.FreeFSTotalBytesErase = data.ItemDoneSize;
                    break;
            }

            return callbackData;
        }
    }

    public class EraseFreeSpaceParam
    {
        public uint DriveId { get; set; }
        public uint RegionNumber { get; set; }
        public bool AnalyzeOnly { get; set; }
        public bool OnlyAnalyze { get; set; }
        public bool DoClusterTips { get; set; }
        public bool DoFsRecords { get; set; }
        public bool DoFreeSpace { get; set; }
        public EraseMethod Method { get; set; }
        public string? ReportPath { get; set; }
        public int MaxFiles { get; set; }
        public FreeSpaceCallback? Callback { get; set; }
        public RegionProperty? RegionProp { get; set; }
        // The confirmed volume; when it carries a partition, the volume is matched by it instead of the region number.
        public EraseTargetIdentity? Identity { get; set; }
    }

    public static bool EraseFreeSpace(EraseFreeSpaceParam param)
    {
        if (param == null)
            return false;

        if (param.AnalyzeOnly || param.OnlyAnalyze)
            return true;

        if (!EraseMethodInfo.IsDefined(param.Method))
        {
            Internals.Log?.Error($"Free space erasure: unknown erase method {(int)param.Method}, nothing erased");
            return false;
        }

        // A confirmed volume is matched by its identity on the disk as read now instead of by the region number.
        RegionProperty? region;
        var identity = param.Identity;

        if (identity != null && identity.HasPartition)
        {
            var drive = ReadCurrentDrive(param.DriveId);
            region = identity.MatchesDisk(drive) ? identity.FindPartition(drive) : null;

            if (region == null)
            {
                Internals.Log?.Error("Free space erasure: the confirmed volume (region {0} on disk {1}) is not on this disk any more; nothing is written", param.RegionNumber, param.DriveId);
                return false;
            }
        }
        else
        {
            region = GetRegionProperty(param.DriveId, param.RegionNumber);
        }

        if (region == null || region.Type != RegionType.Allocated)
        {
            Internals.Log?.Error("Free space erasure: region {0} on disk {1} not found or not allocated", param.RegionNumber, param.DriveId);
            return false;
        }

        // A region with no drive letter is identified by its volume path.
        if (region.DriveLetter != 0)
            _ = $"{(char)region.DriveLetter}:";
        else if (!string.IsNullOrEmpty(region.VolumeName))
            _ = region.VolumeName;
        else
        {
            Internals.Log?.Error("Free space erasure: region {0} on disk {1} has neither a drive letter nor a volume name", param.RegionNumber, param.DriveId);
            return false;
        }

        var eraser = new FreeSpaceWiper(bufferSize: 65536);

        var options = new FreeSpaceWipeOptions
        {
            WipeClusterTips = param.DoClusterTips,
            WipeFileSystemRecords = param.DoFsRecords,
            WipeFreeSpace = param.DoFreeSpace
        };

        // Translate the engine's progress into the free space callback data.
        Core.EraseProgressCallback? progressCallback = null;
        if (param.Callback != null)
        {
            var isNtfs = string.Equals(region.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase);
            progressCallback = data => param.Callback(FreeSpaceWipingCallbackData.FromEraseProgress(data, (int)param.DriveId, (int)param.RegionNumber, isNtfs));
        }

        return eraser.WipeFreeSpace(region, param.Method, options, progressCallback);
    }

    #endregion

    #region Shredder

    public delegate bool TrashEnumerationProgress(int filesFound, string currentFolder);

    private sealed class TrashEnumeration
    {
        private readonly TrashEnumerationProgress? _progress;
        private readonly Stopwatch _sinceLastReport;
        private int _lastReportedCount;

        public TrashEnumeration(TrashEnumerationProgress? progress)
        {
            _progress = progress;
            _sinceLastReport = Stopwatch.StartNew();
            _lastReportedCount = -1;
        }

        public bool IsCancelled { get; private set; }

        public int FoldersVisited { get; set; }

        public int FoldersFailed { get; set; }

        public int LinksSkipped { get; set; }

        public bool Report(int filesFound, string currentFolder)
        {
            if (_progress == null || _sinceLastReport.ElapsedMilliseconds < TrashEnumerationProgressIntervalMs)
                return !IsCancelled;

            return Invoke(filesFound, currentFolder);
        }

        public void ReportFinal(int filesFound)
        {
            if (_progress != null && !IsCancelled && filesFound != _lastReportedCount)
                Invoke(filesFound, string.Empty);
        }

        private bool Invoke(int filesFound, string currentFolder)
        {
            _sinceLastReport.Restart();
            _lastReportedCount = filesFound;

            if (!_progress!(filesFound, currentFolder))
                IsCancelled = true;

            return !IsCancelled;
        }
    }

    public static string[] ListTrashFiles(string userSid, bool drivesOnly) => ListTrashFiles(userSid, drivesOnly, null);

    // Directory.GetFiles aborts the whole enumeration at the first item it cannot read;
    // the recycle bin folders are therefore walked one folder at a time.
    public static string[] ListTrashFiles(string userSid, bool drivesOnly, TrashEnumerationProgress? progress)
    {
        if (!TrashOwner.IsValid(userSid))
        {
            Internals.Log?.Error("ListTrashFiles: refused, no SID: '" + userSid + "'");
            return Array.Empty<string>();
        }

        var fileList = new List<string>();
        var enumeration = new TrashEnumeration(progress);

        try
        {
            foreach (var drive in DriveInfoNet.GetDrives())
            {
                if (enumeration.IsCancelled)
                    break;

                if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)
                    continue;

                if (drivesOnly)
                {
                    fileList.Add(drive.Name);
                    continue;
                }

                try
                {
                    string recycleBinPath = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin");
                    if (!Directory.Exists(recycleBinPath))
                        continue;

                    if (userSid != "*")
                    {
                        string userRecycleBin = Path.Combine(recycleBinPath, userSid);
                        if (Directory.Exists(userRecycleBin))
                            AddRecycleBinFiles(userRecycleBin, fileList, enumeration);
                    }
                    else
                    {
                        foreach (var binDir in Directory.GetDirectories(recycleBinPath))
                        {
                            if (enumeration.IsCancelled)
                                break;

                            AddRecycleBinFiles(binDir, fileList, enumeration);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error(ex, "ListTrashFiles: Failed to access recycle bin on drive: " + drive.Name);
                }
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "ListTrashFiles: Failed during drive enumeration");
        }

        enumeration.ReportFinal(fileList.Count);
        Internals.Log?.Info($"ListTrashFiles: {fileList.Count} files found in {enumeration.FoldersVisited} folders " +
                            $"({enumeration.LinksSkipped} links not followed, {enumeration.FoldersFailed} folders not readable)");
        return fileList.ToArray();
    }

    // Lists the files of one recycle bin folder with the same progress reporting as ListTrashFiles.
    internal static string[] ListRecycleBinFolder(string recycleBinPath, TrashEnumerationProgress progress)
    {
        var fileList = new List<string>();
        var enumeration = new TrashEnumeration(progress);
        AddRecycleBinFiles(recycleBinPath, fileList, enumeration);
        enumeration.ReportFinal(fileList.Count);
        return fileList.ToArray();
    }

    private static void AddRecycleBinFiles(string recycleBinPath, List<string> fileList, TrashEnumeration enumeration)
    {
        var folders = new Stack<string>();
        folders.Push(recycleBinPath);

        while (folders.Count > 0 && !enumeration.IsCancelled)
        {
            var folder = folders.Pop();
            enumeration.FoldersVisited++;

            if (!enumeration.Report(fileList.Count, folder))
                return;

            try
            {
                foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
                {
                    // Links are not followed: their targets lie outside the recycle bin.
                    if (IsLinkToElsewhere(entry))
                    {
                        enumeration.LinksSkipped++;
                        Internals.Log?.Debug("AddRecycleBinFiles: link not followed: " + entry.FullName);
                        continue;
                    }

                    if ((entry.Attributes & FileAttributes.Directory) != 0)
                    {
                        folders.Push(entry.FullName);
                        continue;
                    }

                    fileList.Add(entry.FullName);

                    if (!enumeration.Report(fileList.Count, folder))
                        return;
                }
            }
            catch (Exception ex)
            {
                enumeration.FoldersFailed++;
                Internals.Log?.Error(ex, "AddRecycleBinFiles: Failed to enumerate folder: " + folder);
            }
        }
    }

    // A reparse point with a link target, or one whose target cannot be read, counts as a link;
    // other reparse points are walked like ordinary entries.
    private static bool IsLinkToElsewhere(FileSystemInfo entry)
    {
        if ((entry.Attributes & FileAttributes.ReparsePoint) == 0)
            return false;

        try
        {
            return entry.LinkTarget != null;
        }
        catch
        {
            return true;
        }
    }

    #endregion

    #region Private Helper Methods

    private static bool WipeDiskRegion(FileStream driveHandle, long startOffset, long totalSize, uint bytesPerSector, List<IFillMethod> fillMethods, int driveId, int regionId, DiskCallback? callback, CancellationToken cancellationToken = default)
    {
        // Process in sector-aligned chunks (min 128 sectors = 64KB for 512-byte sectors)
        int chunkSize = Math.Max(64 * 1024, (int)bytesPerSector * 128);
        chunkSize = (chunkSize / (int)bytesPerSector) * (int)bytesPerSector; // Align to sector size
        byte[] buffer = new byte[chunkSize];

        long totalSectors = totalSize / bytesPerSector;

        // Multi-pass writing
        for (int pass = 0; pass < fillMethods.Count; pass++)
        {
            var fillMethod = fillMethods[pass];

            // Write in sector-aligned chunks
            long currentOffset = startOffset;
            int lastPercentage = -1;

            for (long bytesWritten = 0; bytesWritten < totalSize;)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                // Calculate bytes to write, ensuring sector alignment
                int bytesToWrite = (int)Math.Min(chunkSize, totalSize - bytesWritten);

                // A fill method that stays the same between runs is filled once per pass.
                if (bytesWritten == 0 || !fillMethod.IsConstantBetweenRuns)
                    fillMethod.Fill(buffer, 0, bytesToWrite);

                // Write sectors directly to the partition
                if (!DiskManager.WriteSectors(driveHandle, buffer.Take(bytesToWrite).ToArray(), currentOffset))
                    return false;

                bytesWritten += bytesToWrite;
                currentOffset += bytesToWrite;
                long sectorCurrent = bytesWritten / bytesPerSector;

                // Report progress immediately
                int percentage = (int)(((double)sectorCurrent / totalSectors) * 1000); // Use per thousand for finer granularity
                if (callback != null && percentage > lastPercentage)
                {
                    lastPercentage = percentage;
                    var progress = (int)(((double)sectorCurrent / totalSectors) * 100);

                    var keepGoing = callback(new DiskEraseCallbackData
                    {
                        DiskId = driveId,
                        RegionId = regionId,
                        SectorCurrent = sectorCurrent,
                        SectorTotal = totalSectors,
                        PassCurrent = pass + 1,
                        PassTotal = fillMethods.Count,
                        Progress = progress
                    });

                    if (!keepGoing)
                    {
                        return false;
                    }
                }
            }

            // Flush after each pass to ensure data is written
            DiskManager.FlushDrive(driveHandle);
        }

        return true;
    }

    public static uint GetMaxActionPossibleOneTime() => (uint)Environment.ProcessorCount;

    #endregion

    #region Unerase

    public delegate bool UnEraseScanCallback(UnEraseScanCallbackData data);

    public struct UnEraseScanCallbackData
    {
        public UnEraseScanCallbackData()
        {
        }

        public int Progress { get; set; }
        public string PartitionName { get; set; } = string.Empty;
        public string Phase { get; set; } = string.Empty;
    }

    #endregion
}
