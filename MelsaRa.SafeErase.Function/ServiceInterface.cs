using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function;

/// <summary>
/// Public API for erase operations.
/// 
/// This class delegates to an IOperationExecutor implementation.
/// 
/// The setup should call ServiceInterface.Initialize() with appropriate executor.
/// </summary>
public class ServiceInterface
{
    #region Singleton-like access

    private static readonly object _executorLock = new();

    /// <summary>
    /// Initializes the ServiceInterface with a specific executor.
    /// This should be called early in application startup.
    /// </summary>
    public static void Initialize(IOperationExecutor executor)
    {
        lock (_executorLock)
        {
            _executor?.Dispose();
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            WriteToLog($"ServiceInterface initialized with {executor.GetType().Name}");
        }
    }

    /// <summary>
    /// Initializes with the executor created for the given operation mode.
    /// </summary>
    public static void InitializeDefault(OperationMode mode = OperationMode.AgentPreferred)
    {
        Initialize(ExecutionStrategyFactory.Create(mode, connectionTimeoutMs: 5000));
    }

    /// <summary>
    /// Gets the current executor. Initializes the default executor if none is set.
    /// </summary>
    public static IOperationExecutor GetExecutor()
    {
        if (_executor == null)
        {
            lock (_executorLock)
            {
                if (_executor == null)
                {
                    WriteToLog("ServiceInterface not initialized, using default executor");
                    InitializeDefault();
                }
            }
        }
        return _executor!;
    }

    /// <summary>
    /// Shuts down the executor. Call this when the application exits.
    /// </summary>
    public static void Shutdown()
    {
        lock (_executorLock)
        {
            _executor?.Dispose();
            _executor = null!;
            WriteToLog("ServiceInterface shutdown");
        }
    }

    /// <summary>
    /// Executor instance. Set via Initialize() before using any erase operations.
    /// </summary>
    private static IOperationExecutor _executor = null!;

    #endregion

    #region Delegates and Callbacks

    public delegate bool _LogFunc(string s);

    public enum ServiceAction
    {
        ServiceError,
        Logging,
        PrepareRecoveryWim,
        MountRecoveryWim,
        CopySafeEraseToRecoveryWim,
        UnmountRecoveryWim,
        RecoveryReady
    }

    public delegate int _EraseDiskCallback(DiskEraseCallbackData args);

    public delegate Platform.NativeMethods.ESafeErasePromptAnswer _UserPrompt(
        Platform.NativeMethods.PROMPT_CALLBACK args
    );

    #endregion

    #region static fields
    public static ListCallback _listCallback = null!;
    public static MoveCallback _listMoveCallback = null!;
    public static FreeSpaceCallback _freespaceWipingCallback = null!;
    public static DiskCallback _eraseDiskCallback = null!;
    public static _UserPrompt _userPrompt = null!;
    /// <summary>
    /// Callback: (ServiceAction action, int code, string message) => result code.
    /// </summary>
    public static Func<ServiceAction, int, string, int> _interfaceCallback = null!;
    public static Action<Platform.NativeTypes.InvalidParameterHandlerData> _exceptionCallback = null!;


    #endregion


    #region Methods using the executor

    /// <summary>
    /// Processes erasure of trash can files.
    /// </summary>
    public static bool ProcessTrash(string sid, int method, bool analyzeOnly)
    {
        IOperationExecutor executor = GetExecutor();
        var eraseMethod = (EraseMethod)method;

        try
        {
            bool result = executor.ProcessTrash(sid, eraseMethod, analyzeOnly, _listCallback);
            if (!result)
                WriteToLog("ProcessTrash returned false");
            return result;
        }
        catch (Exception ex)
        {
            WriteError("ProcessTrash failed", ex);
            throw;
        }
    }

    /// <summary>
    /// Runs erasure on a list of files/directories.
    /// </summary>
    /// <param name="path">Pipe-separated list of paths.</param>
    /// <param name="method">Erasure method.</param>
    /// <param name="analyzeOnly">If true, only analyzes without erasing.</param>
    public static bool RunList(string path, EraseMethod method, bool analyzeOnly)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        var paths = path.Split('|');
        return RunList(paths, method, analyzeOnly, followLinks: false);
    }

    /// <summary>
    /// Runs erasure on a list of files/directories.
    /// </summary>
    /// <param name="paths">Array of paths.</param>
    /// <param name="method">Erasure method.</param>
    /// <param name="analyzeOnly">If true, only analyzes without erasing.</param>
    /// <param name="followLinks">Follow junctions/mount points.</param>
    public static bool RunList(
        string[] paths,
        EraseMethod method,
        bool analyzeOnly,
        bool followLinks = false
    )
    {
        if (paths == null || paths.Length == 0)
            return false;

        IOperationExecutor executor = GetExecutor();

        try
        {
            bool result = executor.RunList(paths, method, analyzeOnly, _listCallback, followLinks);
            if (!result)
                WriteToLog("RunList returned false");
            return result;
        }
        catch (Exception ex)
        {
            WriteError("RunList failed", ex);
            throw;
        }
    }

    /// <summary>
    /// Deletes web cache/history data for a specific browser data type.
    /// </summary>
    /// <param name="filePath">Path to the browser profile database file.</param>
    /// <param name="dataType">Type of browsing data to delete.</param>
    /// <returns>
    /// The executor's result, or -1 on invalid input or failure.
    /// </returns>
    public static int DelFromWebcacheV01(string filePath, string dataType)
    {
        if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(dataType))
            return -1;

        try
        {
            IOperationExecutor executor = GetExecutor();
            return executor.DelFromWebcacheV01(filePath, dataType);
        }
        catch (Exception ex)
        {
            WriteError("DelFromWebcacheV01 failed", ex);
            return -1;
        }
    }

    /// <summary>
    /// Gets the processes that are currently locking a file.
    /// </summary>
    public static string[] WhoIsLocking(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return Array.Empty<string>();

        try
        {
            IOperationExecutor executor = GetExecutor();
            return executor.WhoIsLocking(filePath).ToArray();
        }
        catch (Exception ex)
        {
            WriteError("WhoIsLocking failed", ex);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Moves files securely to a target location.
    /// </summary>
    public static bool MoveFiles(string[] paths, string target, int method)
    {
        if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(target))
            return false;

        IOperationExecutor executor = GetExecutor();
        var eraseMethod = (EraseMethod)method;

        try
        {
            bool result = executor.MoveFiles(paths, target, eraseMethod, _listMoveCallback);
            if (!result)
                WriteToLog("MoveFiles returned false");
            return result;
        }
        catch (Exception ex)
        {
            WriteError("MoveFiles failed", ex);
            throw;
        }
    }

    /// <summary>
    /// Moves files securely to a target location (pipe-separated paths).
    /// </summary>
    public static bool MoveFiles(string pathsPiped, string target, int method)
    {
        if (string.IsNullOrEmpty(pathsPiped))
            return false;

        var paths = pathsPiped.Split(['|'], StringSplitOptions.RemoveEmptyEntries);
        return MoveFiles(paths, target, method);
    }

    /// <summary>
    /// Erases a disk.
    /// </summary>
    /// <param name="diskId">Disk number.</param>
    /// <param name="method">Erasure method.</param>
    /// <param name="analyzeOnly">If true, only analyzes without erasing.</param>
    /// <param name="cancellationToken">Token to cancel the erase operation.</param>
    public static bool EraseDisk(
        int diskId,
        int method,
        bool analyzeOnly,
        CancellationToken cancellationToken = default,
        EraseTargetIdentity? identity = null,
        bool formatAfterErase = false
    )
    {
        IOperationExecutor executor = GetExecutor();
        var eraseMethod = (EraseMethod)method;

        try
        {
            bool result = executor.EraseDisk(
                (uint)diskId,
                eraseMethod,
                analyzeOnly,
                _eraseDiskCallback,
                cancellationToken,
                identity,
                formatAfterErase
            );
            if (!result)
                WriteToLog("EraseDisk returned false");
            return result;
        }
        catch (Exception ex)
        {
            WriteError("EraseDisk failed", ex);
            throw;
        }
    }

    /// <summary>
    /// Erases a specific region on a disk.
    /// </summary>
    public static bool EraseRegion(
        int diskId,
        int regionNumber,
        int method,
        bool analyzeOnly,
        CancellationToken cancellationToken = default,
        EraseTargetIdentity? identity = null
    )
    {
        IOperationExecutor executor = GetExecutor();
        var eraseMethod = (EraseMethod)method;

        try
        {
            bool result = executor.EraseRegion(
                (uint)diskId,
                (uint)regionNumber,
                eraseMethod,
                analyzeOnly,
                _eraseDiskCallback,
                cancellationToken,
                identity
            );
            if (!result)
                WriteToLog("EraseRegion returned false");
            return result;
        }
        catch (Exception ex)
        {
            WriteError("EraseRegion failed", ex);
            throw;
        }
    }

    /// <summary>
    /// Erases free space on a volume.
    /// </summary>
    /// <param name="driveNumber">Disk number.</param>
    /// <param name="regionNumber">Region within the disk.</param>
    /// <param name="analyzeOnly">If true, only analyzes.</param>
    /// <param name="clusterTips">Include cluster tips.</param>
    /// <param name="fsRecords">Include file system records.</param>
    /// <param name="freeSpace">Include free space.</param>
    /// <param name="method">Erasure method.</param>
    /// <param name="identity">Identity guard.</param>
    public static bool EraseFreespace(
        int driveNumber,
        int regionNumber,
        int method,
        bool analyzeOnly,
        bool clusterTips,
        bool fsRecords,
        bool freeSpace,
        EraseTargetIdentity? identity = null
    )
    {
        IOperationExecutor executor = GetExecutor();
        var eraseMethod = (EraseMethod)method;

        try
        {
            bool result = executor.EraseFreespace(
                (uint)driveNumber,
                (uint)regionNumber,
                analyzeOnly,
                clusterTips,
                fsRecords,
                freeSpace,
                eraseMethod,
                _freespaceWipingCallback,
                identity
            );
            if (!result)
                WriteToLog("EraseFreespace returned false");
            return result;
        }
        catch (Exception ex)
        {
            WriteError("EraseFreespace failed", ex);
            throw;
        }
    }

    /// <summary>
    /// Gets list of trash files for a user.
    /// </summary>
    public static string[] ListTrashFiles(string userSid, bool getRecycleBinFolderPerDrive)
    {
        try
        {
            IOperationExecutor executor = GetExecutor();
            int result = executor.EnumerateTrashFiles(userSid, getRecycleBinFolderPerDrive, out string[]? files);
            
            return result == 0 ? Array.Empty<string>() : files!;
        }
        catch (Exception ex)
        {
            WriteError("ListTrashFiles failed", ex);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Gets the number of drives.
    /// </summary>
    public static uint GetDriveCount()
    {
        try
        {
            return GetExecutor().GetDriveCount();
        }
        catch (Exception ex)
        {
            WriteError("GetDriveCount failed", ex);
            return 0;
        }
    }

    /// <summary>
    /// Gets property for a specific drive.
    /// </summary>
    public static DriveProperty GetDriveProperty(uint driveNumber)
    {
        try
        {
            return GetExecutor().GetDriveProperty(driveNumber);
        }
        catch (Exception ex)
        {
            WriteError("GetDriveProperty failed", ex);
            return new DriveProperty();
        }
    }

    /// <summary>
    /// Gets all drive properties.
    /// </summary>
    public static DriveProperty[] GetAllDriveProperties()
    {
        try
        {
            return GetExecutor().GetAllDriveProperties();
        }
        catch (Exception ex)
        {
            WriteError("GetAllDriveProperties failed", ex);
            return Array.Empty<DriveProperty>();
        }
    }

    /// <summary>
    /// Gets the maximum number of erase actions possible at one time.
    /// </summary>
    public static uint GetMaxActionsPossible()
    {
        try
        {
            return (uint)GetExecutor().GetMaxActionsPossible();
        }
        catch (Exception ex)
        {
            WriteError("GetMaxActionsPossible failed", ex);
            return 0;
        }
    }

    /// <summary>
    /// Sets the agent's log folder.
    /// </summary>
    public static string? SetAgentLogFolder(string folder)
    {
        try
        {
            return GetExecutor().SetAgentLogFolder(folder);
        }
        catch (Exception ex)
        {
            WriteError("SetAgentLogFolder failed", ex);
            return null;
        }
    }

    #endregion

    #region Reset for sale

    /// <summary>
    /// Checks whether the agent is able to run a reset-for-sale operation.
    /// </summary>
    public static ResetForSale.ResetForSaleCheck? CheckResetForSale(
        ResetForSale.ResetForSaleRequest request)
    {
        return CallExecutor(e => e.CheckResetForSale(request), "CheckResetForSale");
    }

    /// <summary>
    /// Prepares a reset-for-sale operation.
    /// </summary>
    public static ResetForSale.ResetForSaleCheck? PrepareResetForSale(
        ResetForSale.ResetForSaleRequest request)
    {
        return CallExecutor(e => e.PrepareResetForSale(request), "PrepareResetForSale");
    }

    /// <summary>
    /// Cancels a pending reset-for-sale operation.
    /// </summary>
    public static bool CancelResetForSale()
    {
        return CallExecutor(e => e.CancelResetForSale(), "CancelResetForSale", false);
    }

    /// <summary>
    /// Starts a reset-for-sale job on the agent.
    /// </summary>
    public static string? StartResetForSale(string jobId)
    {
        return CallExecutor(e => e.StartResetForSale(jobId), "StartResetForSale", "No agent");
    }

    /// <summary>
    /// Runs an executor call guarded against an uninitialized or failing executor.
    /// </summary>
    private static T? CallExecutor<T>(Func<IOperationExecutor, T> call, string name, T? fallback = default)
    {
        try
        {
            return call(GetExecutor());
        }
        catch (Exception ex)
        {
            WriteError(name + " failed", ex);
            return fallback;
        }
    }

    #endregion

    #region Erasure records

    /// <summary>
    /// Begins an erasure record for a task the agent is about to start.
    /// </summary>
    public static Guid? BeginErasureRecord(ErasureRecordStart start)
    {
        try
        {
            return GetExecutor().BeginErasureRecord(start);
        }
        catch (Exception ex)
        {
            WriteError("BeginErasureRecord failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Sets the task of the current erasure record.
    /// </summary>
    public static void SetErasureRecordTask(string task)
    {
        try
        {
            GetExecutor().SetErasureRecordTask(task);
        }
        catch (Exception ex)
        {
            WriteError("SetErasureRecordTask failed", ex);
        }
    }

    /// <summary>
    /// Completes the erasure record of a task.
    /// </summary>
    public static ErasureRecordResult? CompleteErasureRecord(Guid recordId, ErasureRecordEnd? end)
    {
        try
        {
            return GetExecutor().CompleteErasureRecord(recordId, end);
        }
        catch (Exception ex)
        {
            WriteError("CompleteErasureRecord failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Reports the agent's erasure-record signing setup.
    /// </summary>
    public static Reporting.Records.Signing.RecordSigningStatus? GetErasureRecordSigning()
    {
        try
        {
            return GetExecutor().GetErasureRecordSigning();
        }
        catch (Exception ex)
        {
            WriteError("GetErasureRecordSigning failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Walks the agent's erasure-record chain.
    /// </summary>
    public static ErasureRecordChainReport? GetErasureRecordChain()
    {
        try
        {
            return GetExecutor().GetErasureRecordChain();
        }
        catch (Exception ex)
        {
            WriteError("GetErasureRecordChain failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Deletes a record and its download from the agent.
    /// Returns null on success, otherwise an error message.
    /// </summary>
    public static string? DeleteErasureRecord(Guid recordId)
    {
        try
        {
            return GetExecutor().DeleteErasureRecord(recordId);
        }
        catch (Exception ex)
        {
            WriteError("DeleteErasureRecord failed", ex);
            return ex.Message;
        }
    }

    /// <summary>
    /// Switches the agent's timestamping on or off and sets its TSA URL.
    /// Returns null on success, otherwise an error message.
    /// </summary>
    public static string? SetErasureRecordTimestamping(bool enabled, string? url)
    {
        try
        {
            return GetExecutor().SetErasureRecordTimestamping(enabled, url);
        }
        catch (Exception ex)
        {
            WriteError("SetErasureRecordTimestamping failed", ex);
            return ex.Message;
        }
    }

    /// <summary>
    /// Asks the agent to timestamp the records still waiting for it.
    /// Returns the agent's result, or -1 on failure.
    /// </summary>
    public static int StampPendingErasureRecords()
    {
        try
        {
            return GetExecutor().StampPendingErasureRecords();
        }
        catch (Exception ex)
        {
            WriteError("StampPendingErasureRecords failed", ex);
            return -1;
        }
    }

    /// <summary>
    /// Sets the agent's erasure-record signing certificate by thumbprint.
    /// Returns the agent's message, or the error message on failure.
    /// </summary>
    public static string? SetErasureRecordSigningCertificate(string? thumbprint)
    {
        try
        {
            GetExecutor().SetErasureRecordSigningCertificate(thumbprint, out string? message);
            return message;
        }
        catch (Exception ex)
        {
            WriteError("SetErasureRecordSigningCertificate failed", ex);
            return ex.Message;
        }
    }

    #endregion

    #region Other methods

    /// <summary>
    /// Pings the executor to check if it's responsive.
    /// </summary>
    public static bool Ping()
    {
        try
        {
            return GetExecutor().Ping();
        }
        catch (Exception ex)
        {
            WriteError("Ping failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Refreshes the drive list.
    /// </summary>
    public static void RefreshDrives()
    {
        try
        {
            GetExecutor().RefreshDrives();
        }
        catch (Exception ex)
        {
            WriteError("RefreshDrives failed", ex);
        }
    }

    #endregion

    #region Logging

    /// <summary>
    /// Writes a message to the log.
    /// </summary>
    public static void WriteToLog(string message)
    {
        Internals.Log?.Info(message);
    }

    /// <summary>
    /// Writes an error to the log.
    /// </summary>
    public static void WriteError(string message, Exception exception)
    {
        Internals.Log?.Error(exception, message);
    }

    /// <summary>
    /// Calls the service callback.
    /// </summary>
    public static void CallServiceCallback(ServiceAction action, int code, string message)
    {
        Internals.Log?.Info($"ServiceCallback: {action} - Code: {code} - {message}");
        _interfaceCallback?.Invoke(action, code, message);
    }

    #endregion
}
