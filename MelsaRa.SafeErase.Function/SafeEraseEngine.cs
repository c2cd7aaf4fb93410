using System;
using System.Linq;
using System.Threading;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.Shared.Lib.Base.Logging;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function;

/// <summary>
/// The erase functions for the command line and the agent. Without an executor (always so in the agent and inside
/// LocalOperationExecutor) they run here through Eal and SafeEraseCore; with the executor given to UseAgent they run
/// in the agent service, which begins an erasure record at the first erase when RecordStart is set.
/// </summary>
public class SafeEraseEngine : IDisposable
{
    private static readonly object ExecutorLock = new();
    private static IOperationExecutor? _executor;
    private static Guid? _recordId;

    /// <summary>The progress of WipeFile, WipeDirectory and WipeFreeSpace; returning false cancels.</summary>
    public event EraseProgressCallback? ProgressChanged;

    /// <summary>Whether the agent service runs on this computer.</summary>
    public static bool IsAgentAvailable => AgentStatusChecker.IsAgentRunning();

    /// <summary>The start of the erasure record the agent begins at the first erase; null for none.</summary>
    public static ErasureRecordStart? RecordStart { get; set; }

    /// <summary>Whether an erasure record has been begun and is not completed yet.</summary>
    public static bool HasRecord
    {
        get { lock (ExecutorLock) return _recordId != null; }
    }

    /// <summary>
    /// Routes the erase functions to the executor of the agent; null runs them here. A LocalOperationExecutor calls
    /// this engine itself and is never given here.
    /// </summary>
    public static void UseAgent(IOperationExecutor? executor)
    {
        lock (ExecutorLock)
        {
            _executor = executor;
            _recordId = null;
        }
    }

    /// <summary>Completes the erasure record with the status of the run; null when there is none.</summary>
    public static ErasureRecordResult? CompleteRecord(RecordStatus status)
    {
        IOperationExecutor? executor;
        Guid recordId;

        lock (ExecutorLock)
        {
            if (_executor == null || _recordId == null)
                return null;

            executor = _executor;
            recordId = _recordId.Value;
            _recordId = null;
        }

        return executor.CompleteErasureRecord(recordId, new ErasureRecordEnd { Status = status });
    }

    public bool WipeFile(string path, EraseMethod method)
    {
        var executor = ErasingExecutor();

        return executor == null
            ? SafeEraseCore.WipeFile(path, method, OnProgress)
            : executor.RunList([path], method, false, OnListProgress, false);
    }

    public bool WipeDirectory(string path, EraseMethod method, bool followLinks)
    {
        var executor = ErasingExecutor();

        return executor == null
            ? SafeEraseCore.WipeDirectory(path, method, OnProgress, followLinks)
            : executor.RunList([path], method, false, OnListProgress, followLinks);
    }

    /// <summary>Wipes the free space of the volume with the drive letter ("D:") or volume name.</summary>
    public bool WipeFreeSpace(string volumePath, EraseMethod method, FreeSpaceWipeOptions options)
    {
        var executor = ErasingExecutor();

        if (executor == null)
            Eal.RefreshDrives();
        else
            executor.RefreshDrives();

        var drives = executor == null ? Eal.GetAllDriveProperties() : executor.GetAllDriveProperties();
        var (drive, region) = drives
            .SelectMany(d => d.Regions.Select(r => (Drive: d, Region: r)))
            .FirstOrDefault(dr => dr.Region.Type == RegionType.Allocated && IsVolume(dr.Region, volumePath));

        if (region == null)
        {
            Internals.Log?.Error($"Free space erasure: volume {volumePath} not found");
            return false;
        }

        if (executor == null)
        {
            return Eal.EraseFreeSpace(new EraseFreeSpaceParam
            {
                DriveId = drive.DiskNumber,
                RegionNumber = region.RegionId,
                Method = method,
                DoClusterTips = options.WipeClusterTips,
                DoFsRecords = options.WipeFileSystemRecords,
                DoFreeSpace = options.WipeFreeSpace,
                Callback = OnFreeSpaceProgress
            });
        }

        return executor.EraseFreespace(drive.DiskNumber, region.RegionId, false, options.WipeClusterTips, options.WipeFileSystemRecords,
            options.WipeFreeSpace, method, OnFreeSpaceProgress, new EraseTargetIdentity(drive.SerialNumber, drive.Size, region.Start, region.Size));
    }

    /// <summary>The disk as read now; null when there is none with the number.</summary>
    public static DriveProperty? GetCurrentDrive(uint diskNumber)
    {
        var executor = Executor;

        if (executor == null)
        {
            Eal.RefreshDrives();
            return Eal.GetDriveProperty(diskNumber);
        }

        executor.RefreshDrives();
        var drive = executor.GetDriveProperty(diskNumber);

        // the agent answers an empty property for an unknown disk
        return drive == null || drive.Size == 0 ? null : drive;
    }

    public static bool WipeDisk(uint driveId, EraseMethod method, bool analyzeOnly, DiskCallback callback,
        CancellationToken cancellationToken = default, EraseTargetIdentity? identity = null, bool formatAfterErase = false)
    {
        var executor = ErasingExecutor(analyzeOnly);

        return executor == null
            ? Eal.EraseDisk(driveId, method, analyzeOnly, callback, cancellationToken, identity, formatAfterErase)
            : executor.EraseDisk(driveId, method, analyzeOnly, callback, cancellationToken, identity, formatAfterErase);
    }

    public static bool WipePartition(uint driveId, uint regionNumber, EraseMethod method, bool analyzeOnly, DiskCallback callback,
        CancellationToken cancellationToken = default, EraseTargetIdentity? identity = null)
    {
        var executor = ErasingExecutor(analyzeOnly);

        return executor == null
            ? Eal.EraseRegion(driveId, regionNumber, method, analyzeOnly, callback, cancellationToken, identity)
            : executor.EraseRegion(driveId, regionNumber, method, analyzeOnly, callback, cancellationToken, identity);
    }

    public static bool WipeList(string[] paths, EraseMethod method, bool analyzeOnly, ListCallback callback, bool followLinks = false, bool force = false)
    {
        var executor = ErasingExecutor(analyzeOnly);

        return executor == null
            ? Eal.RunList(paths, method, analyzeOnly, callback, followLinks, force)
            : executor.RunList(paths, method, analyzeOnly, callback, followLinks);
    }

    /// <summary>Erases the recycle bins of the user with the SID, or of all users ("*").</summary>
    public static bool WipeTrash(string userSid, EraseMethod method, bool analyzeOnly, ListCallback callback)
    {
        var executor = ErasingExecutor(analyzeOnly);

        return executor == null
            ? Eal.ProcessTrash(userSid, method, analyzeOnly, callback)
            : executor.ProcessTrash(userSid, method, analyzeOnly, callback);
    }

    /// <summary>The files in the recycle bins of the user, or the drives with a recycle bin.</summary>
    public static string[] ListTrashFiles(string userSid, bool onlyDrivesList)
    {
        var executor = Executor;

        if (executor == null)
            return Eal.ListTrashFiles(userSid, onlyDrivesList);

        executor.EnumerateTrashFiles(userSid, onlyDrivesList, out var files);
        return files;
    }

    /// <summary>Copies the items into the target, verifies the copies and erases the originals.</summary>
    public static bool MoveFilesSecurely(string[] paths, string target, EraseMethod method, MoveCallback? callback = null)
    {
        var executor = ErasingExecutor();

        return executor == null
            ? Eal.MoveFiles(paths, target, method, callback)
            : executor.MoveFiles(paths, target, method, callback!);
    }

    public static bool WipeFreeSpaceAdvanced(EraseFreeSpaceParam param) => Eal.EraseFreeSpace(param);

    public void Dispose()
    {
    }

    private static IOperationExecutor? Executor
    {
        get { lock (ExecutorLock) return _executor; }
    }

    // The executor of an erasing call; the erasure record is begun with the first one that erases (not an analysis).
    private static IOperationExecutor? ErasingExecutor(bool analyzeOnly = false)
    {
        lock (ExecutorLock)
        {
            if (!analyzeOnly && _executor != null && _recordId == null && RecordStart != null)
                _recordId = _executor.BeginErasureRecord(RecordStart);

            return _executor;
        }
    }

    private static bool IsVolume(RegionProperty region, string volumePath)
    {
        var path = volumePath.Trim().TrimEnd('\\');

        if (path.Length is 1 or 2 && char.IsAsciiLetter(path[0]) && (path.Length == 1 || path[1] == ':'))
            return region.DriveLetter != 0 && char.ToUpperInvariant((char)region.DriveLetter) == char.ToUpperInvariant(path[0]);

        return string.Equals(region.VolumeName?.TrimEnd('\\'), path, StringComparison.OrdinalIgnoreCase);
    }

    private bool OnProgress(EraseProgressData data) => ProgressChanged?.Invoke(data) ?? true;

    // The ListEraseProcessingStep values are those of EraseProgressData.ProcessingStep.
    private bool OnListProgress(ListEraseCallbackData data) => OnProgress(new EraseProgressData
    {
        ProcessStep = (EraseProgressData.ProcessingStep)(int)data.ProcessStep,
        IsStepChange = data.IsStepChange,
        IsItemDone = data.IsItemDone,
        ItemDoneSize = data.ItemDoneSize,
        TotalBytesErase = data.TotalBytesErase,
        ItemCurrent = data.ItemCurrent,
        ItemTotal = data.ItemTotal,
        PassCurrent = data.PassCurrent,
        PassTotal = data.PassTotal,
        ItemName = data.ItemName,
        Progress = data.Progress,
        IsError = data.IsErrorOccurred,
        Win32Error = (int)data.Win32Error,
        Outcome = data.Outcome,
        LinkTarget = data.LinkTarget ?? string.Empty
    });

    private bool OnFreeSpaceProgress(FreeSpaceWipingCallbackData data) => OnProgress(new EraseProgressData
    {
        IsStepChange = data.IsStepChange,
        TotalBytesErase = data.TotalBytesErase,
        ItemCurrent = (int)data.ClusterTipFileCurrent,
        ItemTotal = (int)data.ClusterTipFileTotal,
        ItemName = data.ClusterTipFileName,
        PassCurrent = data.PassCurrent,
        PassTotal = data.PassTotal,
        Progress = data.Progress,
        IsError = data.IsErrorOccurred,
        Win32Error = (int)data.Win32Error
    });
}
