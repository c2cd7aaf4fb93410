using System;
using System.Collections.Generic;
using System.Threading;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.ResetForSale;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Agent
{
    /// <summary>
    /// Runs the erasure operations: in this process (<see cref="Executors.LocalOperationExecutor"/>) or in the
    /// agent service (<see cref="Executors.AgentOperationExecutor"/>).
    /// </summary>
    public interface IOperationExecutor : IDisposable
    {
        bool IsAvailable { get; }
        bool Ping();
        bool IsEalReady();
        void RefreshDrives();
        string? SetAgentLogFolder(string folder);

        ResetForSaleCheck? CheckResetForSale(ResetForSaleRequest request);
        ResetForSaleCheck? PrepareResetForSale(ResetForSaleRequest request);
        bool CancelResetForSale();
        string? StartResetForSale(string jobId);

        uint GetDriveCount();
        uint GetDriveRegionsCount(uint diskId);
        DriveProperty GetDriveProperty(uint driveNumber);
        DriveProperty[] GetAllDriveProperties();
        RegionProperty GetRegionProperty(uint diskId, uint regionNumber);

        int EnumerateTrashFiles(string userSid, bool trashFolderPerDrive, out string[] files);
        bool ProcessTrash(string userSid, EraseMethod sem, bool analyzeOnly, ListCallback callback);
        bool EraseFreespace(uint disk, uint region, bool analyzeOnly, bool clusterTips, bool fsRecords, bool freeSpace,
            EraseMethod sem, FreeSpaceCallback callback, EraseTargetIdentity? identity = null);
        bool RunList(string[] paths, EraseMethod sem, bool analyzeOnly, ListCallback callback, bool followLinks = false);
        bool MoveFiles(string[] szList, string szTarget, EraseMethod sem, MoveCallback callback);
        bool EraseRegion(uint dwDriveId, uint dwRegionNumber, EraseMethod sem, bool analyzeOnly, DiskCallback callback,
            CancellationToken cancellationToken = default, EraseTargetIdentity? identity = null);
        bool EraseDisk(uint dwDriveId, EraseMethod sem, bool analyzeOnly, DiskCallback callback,
            CancellationToken cancellationToken = default, EraseTargetIdentity? identity = null, bool formatAfterErase = false);

        long GetMillisecondsForGigabyteDeletion(string tempfile);
        bool WriteToLog(string logEntry);
        int DelFromWebcacheV01(string path, string toDelete);
        List<string> WhoIsLocking(string path);
        int GetMaxActionsPossible();
        bool IsAdministratorNoCache(string username);

        Guid? BeginErasureRecord(ErasureRecordStart start);
        void SetErasureRecordTask(string task);
        ErasureRecordResult? CompleteErasureRecord(Guid recordId, ErasureRecordEnd end);
        RecordSigningStatus? GetErasureRecordSigning();
        RecordSigningStatus? SetErasureRecordSigningCertificate(string thumbprint, out string? error);
        ErasureRecordChainReport? GetErasureRecordChain();
        string? DeleteErasureRecord(Guid recordId);
        string? SetErasureRecordTimestamping(bool enabled, string url);
        int StampPendingErasureRecords();
    }
}
