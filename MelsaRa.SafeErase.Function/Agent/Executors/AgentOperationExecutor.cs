/*
 * Forwards drive, erasure-record, reset-for-sale and erase operations to an agent process through
 * a named-pipe client, and turns the agent's progress messages back into the typed platform
 * callbacks that callers passed in. Each erase request gets a fresh request id and is stored in a
 * concurrent map with its callback and a cancel action before the blocking send begins. The entry
 * is removed when the send returns. One ProgressChanged handler is attached on the first request
 * and detached on Dispose. It looks up the map by request id and dispatches by operation type. A
 * callback returning false, or a caller's token firing, sends at most one cancel request to the
 * agent. The active erasure record id and task are kept under their own lock and attached to
 * non-scan erase requests.
 */
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Converters;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Agent.Executors;

/// <summary>
/// Implements IOperationExecutor using the agent process via named pipes.
/// Delegates erasure operations to the agent and bridges callbacks.
/// </summary>
public class AgentOperationExecutor : IOperationExecutor, IDisposable
{
    /// <summary>
    /// Every operation goes through this client; it is supplied by the caller and is not disposed
    /// here.
    /// </summary>
    private readonly NamedPipeAgentClient _client;
    /// <summary>
    /// Set only by Dispose, so that a second Dispose call does nothing.
    /// </summary>
    private bool _disposed;

    // Map requestId → callback delegate and cancellation handle for routing progress updates to correct operation.
    private sealed record ActiveRequest(
        object Callback,
        Action RequestCancel);

    /// <summary>
    /// Entries exist only while RunRequest's send call is running; progress for any id not in the
    /// map is dropped. The ordinal comparer suits the GUID strings used as keys.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ActiveRequest> _activeCallbacks;
    /// <summary>
    /// Read and written only under lock on _activeCallbacks, so attaching and detaching the handler
    /// cannot race.
    /// </summary>
    private bool _progressHandlerAttached;

    /// <summary>
    /// Initializes a new instance of AgentOperationExecutor.
    /// </summary>
    /// <param name="client">The named pipe client for communicating with the agent.</param>
    /// <exception cref="ArgumentNullException">Thrown when client is null.</exception>
    public AgentOperationExecutor(NamedPipeAgentClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _activeCallbacks = new System.Collections.Concurrent.ConcurrentDictionary<string, ActiveRequest>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Gets a value indicating whether the agent connection is available.
    /// </summary>
    public bool IsAvailable => _client.IsConnected;

    #region Erasure records

    /// <summary>
    /// Guards _recordId and _recordTask together, so RecordReference always sees a matching id and
    /// task pair.
    /// </summary>
    private readonly object _recordLock = new();
    private Guid? _recordId;
    private string? _recordTask;

    /// <inheritdoc/>
    public Guid? BeginErasureRecord(Reporting.Records.ErasureRecordStart start)
    {
        // The agent call runs outside the lock. Its result, possibly null, replaces the active
        // record, and the task is reset so that a previous record's task is not carried over.
        var recordId = _client.BeginErasureRecord(start);
        lock (_recordLock)
        {
            _recordId = recordId;
            _recordTask = null;
        }
        return recordId;
    }

    /// <inheritdoc/>
    public void SetErasureRecordTask(string task)
    {
        lock (_recordLock)
        {
            // The task applies to whichever record is currently active and is attached to erase
            // requests sent afterwards.
            _recordTask = task;
        }
    }

    /// <inheritdoc/>
    public Reporting.Records.ErasureRecordResult CompleteErasureRecord(Guid recordId, Reporting.Records.ErasureRecordEnd end)
    {
        lock (_recordLock)
        {
            // Clears only when this is the active record, so completing an older record does not
            // detach a newer one. The agent is told to complete the record either way.
            if (_recordId == recordId)
            {
                _recordId = null;
            }
        }
        return _client.CompleteErasureRecord(recordId, end);
    }

    /// <inheritdoc/>
    public Reporting.Records.Signing.RecordSigningStatus GetErasureRecordSigning()
        => _client.GetErasureRecordSigning();

    /// <inheritdoc/>
    public Reporting.Records.Signing.RecordSigningStatus SetErasureRecordSigningCertificate(string thumbprint, out string? error)
        => _client.SetErasureRecordSigningCertificate(thumbprint, out error);

    /// <inheritdoc/>
    public Reporting.Records.ErasureRecordChainReport GetErasureRecordChain()
        => _client.GetErasureRecordChain();

    /// <summary>
    /// These pass straight through to the client with no local state.
    /// </summary>
    public string DeleteErasureRecord(Guid recordId)
        => _client.DeleteErasureRecord(recordId);
    public string SetErasureRecordTimestamping(bool enabled, string url)
        => _client.SetErasureRecordTimestamping(enabled, url);
    public int StampPendingErasureRecords()
        => _client.StampPendingErasureRecords();

    /// <summary>
    /// Erasure-record reference for an erasure operation; null for scans
    /// (analyzeOnly) and whenever no record is active.
    /// </summary>
    private ErasureRecordReference? RecordReference(bool analyzeOnly)
    {
        // Scans are never tied to a record.
        if (analyzeOnly)
            return null;
        // The pair is read under the lock. For example, active id G with task "t" gives a
        // reference of (G, "t"), and no active id gives null.
        lock (_recordLock)
            return _recordId is { } id ? new ErasureRecordReference(id, _recordTask) : null;
    }

    #endregion

    /// <summary>
    /// Attach the client's ProgressChanged handler once, on first request.
    /// </summary>
    private void EnsureProgressHandlerAttached()
    {
        // The dictionary instance doubles as the monitor that Dispose also uses. The flag stops
        // the handler from being subscribed twice when requests start concurrently.
        lock (_activeCallbacks)
        {
            if (_progressHandlerAttached)
                return;
            _client.ProgressChanged += OnProgressUpdate;
            _progressHandlerAttached = true;
        }
    }

    /// <summary>
    /// Runs on whatever thread the client raises ProgressChanged from, possibly while several
    /// requests are active.
    /// </summary>
    private void OnProgressUpdate(object? sender, ProgressEventArgs e)
    {
        var progress = e.Progress;
        // Updates with no id, or for requests that already finished, are ignored.
        if (string.IsNullOrEmpty(progress.RequestId) ||
            !_activeCallbacks.TryGetValue(progress.RequestId, out var request))
            return;

        var callback = request.Callback;
        try
        {
            // Each case converts the ProgressUpdate to its typed EAL callback data
            // and hands it to the platform callback.
            bool shouldContinue = true;

            // The case strings must match the operation type the agent reports. An unknown type,
            // or a callback of the wrong delegate type, leaves shouldContinue true and calls
            // nothing.
            switch (progress.OperationType)
            {
                case "ProcessTrash":
                case "RunList":
                    if (callback is not ListCallback listCallback)
                        break;
                    var listCallbackData = ProgressUpdateConverter.ToListEraseCallbackData(progress);

                    shouldContinue = listCallback(listCallbackData);
                    break;

                case "MoveFiles":
                    if (callback is not MoveCallback moveCallback)
                        break;
                    var moveCallbackData = ProgressUpdateConverter.ToListMoveCallbackData(progress);

                    shouldContinue = moveCallback(moveCallbackData);
                    break;

                case "EraseFreespace":
                    if (callback is not FreeSpaceCallback freeSpaceCallback)
                        break;
                    var freeSpaceData = ProgressUpdateConverter.ToFreeSpaceWipingCallbackData(progress);

                    shouldContinue = freeSpaceCallback(freeSpaceData);
                    break;

                case "EraseDisk":
                case "EraseRegion":
                    if (callback is not DiskCallback diskCallback)
                        break;
                    var diskEraseData = ProgressUpdateConverter.ToDiskEraseCallbackData(progress);

                    shouldContinue = diskCallback(diskEraseData);
                    break;

                case "ScanPartition":
                    if (callback is not UnEraseScanCallback unEraseScanCallback)
                        break;
                    var scanData = ProgressUpdateConverter.ToUnEraseScanCallbackData(progress);

                    shouldContinue = unEraseScanCallback(scanData);
                    break;
            }

            if (shouldContinue == false)
            {
                // Cancel the operation when any callback returns false
                request.RequestCancel();
            }
        }
        catch (System.Exception ex)
        {
            // Exceptions from a converter or a callback are logged and swallowed, so the event
            // dispatch keeps running. No cancel is requested in that case.
            Shared.Lib.Base.Logging.Internals.Log?.Warning($"Error in callback handler for {progress.OperationType}: {ex.Message}");
        }
    }

    // Common request handling: assign request id, track callbacks, send request via provided lambda, cleanup.
    private T RunRequest<T>(
        string operationType,
        object callback,
        CancellationToken cancellationToken,
        Func<string, T> send,
        out bool cancelRequested)
    {
        // A new GUID string for each call keeps concurrent requests from colliding in the map.
        var requestId = Guid.NewGuid().ToString();
        int cancelSent = 0;  // To be used atomically; send at most once.

        Action requestCancel = () =>
        {
            // Exchange returns the old value, so only the first trigger sees 0 and sends the
            // cancel. Later false returns or token firings do nothing.
            if (Interlocked.Exchange(ref cancelSent, 1) == 0)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Info($"Cancelling agent request {operationType} {requestId}");

                // Fire and forget a Cancel request to the Agent (send on background thread to match other requests).
                _ = Task.Run(() => _client.CancelRequestAsync(requestId));
            }
        };

        // Track active request before sending so we don't miss early progress updates.
        _activeCallbacks[requestId] = new ActiveRequest(callback, requestCancel);

        // Attaching after the map insert means any update delivered once the handler is live can
        // find its entry.
        EnsureProgressHandlerAttached();
        try
        {
            // If the token is already cancelled, Register runs requestCancel at once. Disposing
            // the registration when the try block ends stops a later cancellation from sending a
            // cancel for a finished request.
            using var registration = cancellationToken.Register(requestCancel);

            // Blocks until the agent returns the final result; progress arrives meanwhile through
            // OnProgressUpdate.
            var result = send(requestId);

            // Success or failure the cancelation may have occurred. It should have actually stopped before calling back.
            cancelRequested = System.Threading.Volatile.Read(ref cancelSent) != 0;

            return result;
        }
        finally
        {
            // Runs even if send throws, so entries never leak; late updates for this id are then
            // dropped.
            _activeCallbacks.TryRemove(requestId, out _);
        }
    }

    // Single point to check for cancelation for Erase requests
    private bool RunEraseRequest(
        string operationType,
        object callback,
        CancellationToken cancellationToken,
        Func<string, bool> send)
    {
        // An already-cancelled token returns false without contacting the agent or creating a
        // request id.
        if (cancellationToken.IsCancellationRequested)
            return false;

        // The cancel flag is discarded; callers see only the agent's boolean result.
        return RunRequest(operationType, callback, cancellationToken, send, out _);
    }

    /// <inheritdoc/>
    public bool Ping() => _client.Ping();

    /// <inheritdoc />
    public bool IsEalReady() => _client.IsEalReady();

    /// <inheritdoc />
    public void RefreshDrives() => _client.RefreshDrives();

    /// <inheritdoc />
    public string? SetAgentLogFolder(string folder) => _client.SetLogFolder(folder);

    /// <inheritdoc />
    public ResetForSaleCheck CheckResetForSale(ResetForSaleRequest request) => _client.CheckResetForSale(request);

    /// <inheritdoc />
    public ResetForSaleCheck PrepareResetForSale(ResetForSaleRequest request) => _client.PrepareResetForSale(request);

    /// <inheritdoc />
    public bool CancelResetForSale() => _client.CancelResetForSale();

    /// <summary>
    /// Passes the optional job id through unchanged.
    /// </summary>
    public string? StartResetForSale(string? jobId)
    {
        return _client.StartResetForSale(jobId);
    }

    /// <inheritdoc/>
    public uint GetDriveCount() => _client.GetDriveCount();

    /// <inheritdoc />
    public uint GetDriveRegionsCount(uint diskId) => _client.GetDriveRegionsCount(diskId);

    /// <inheritdoc/>
    public DriveProperty GetDriveProperty(uint driveNumber) => _client.GetDriveProperty(driveNumber);

    /// <inheritdoc/>
    public DriveProperty[] GetAllDriveProperties() => _client.GetAllDriveProperties();

    /// <inheritdoc/>
    public RegionProperty GetRegionProperty(uint diskId, uint regionNumber) => _client.GetRegionProperty(diskId, regionNumber);

    /// <inheritdoc/>
    public int EnumerateTrashFiles(string? userSid, bool trashFolderPerDrive, out string[] files)
    {
        return _client.EnumerateTrashFiles(userSid, trashFolderPerDrive, out files);
    }

    /// <inheritdoc/>
    public bool ProcessTrash(string? userSid, EraseMethod sem, bool analyzeOnly, ListCallback callback)
    {
        // CancellationToken.None means only the callback returning false can cancel.
        // RecordReference is evaluated inside the lambda, so it reads the record state at send
        // time.
        return RunEraseRequest("ProcessTrash", callback, CancellationToken.None, requestId => _client.ProcessTrash(userSid, sem, analyzeOnly, requestId, RecordReference(analyzeOnly)));
    }

    /// <inheritdoc/>
    public bool EraseFreespace(uint disk, uint region, bool analyzeOnly, bool clusterTips, bool fsRecords, bool freeSpace, EraseMethod sem, FreeSpaceCallback callback, EraseTargetIdentity? identity = null)
    {
        // Same pattern as ProcessTrash; identity is forwarded as given.
        return RunEraseRequest("EraseFreespace", callback, CancellationToken.None, requestId => _client.EraseFreespace(disk, region, analyzeOnly, clusterTips, fsRecords, freeSpace, sem, requestId, RecordReference(analyzeOnly), identity));
    }

    /// <inheritdoc/>
    public bool RunList(string[] paths, EraseMethod sem, bool analyzeOnly, ListCallback callback, bool followLinks = false)
    {
        // Only the callback can cancel; followLinks is passed to the agent alongside the request
        // id.
        return RunEraseRequest("RunList", callback, CancellationToken.None, requestId => _client.RunList(paths, sem, analyzeOnly, followLinks, requestId, RecordReference(analyzeOnly)));
    }

    /// <inheritdoc/>
    public bool MoveFiles(string[] szList, string szTarget, EraseMethod sem, MoveCallback callback)
    {
        // Moves are never scans, so the active record, if any, is always attached.
        return RunEraseRequest("MoveFiles", callback, CancellationToken.None, requestId => _client.MoveFiles(szList, szTarget, sem, requestId, RecordReference(false)));
    }

    /// <inheritdoc/>
    public bool EraseRegion(uint dwDriveId, uint dwRegionNumber, EraseMethod sem, bool analyzeOnly, DiskCallback callback, CancellationToken cancellationToken = default, EraseTargetIdentity? identity = null)
    {
        // The caller's token is honoured here: if it is already cancelled, the method returns
        // false before sending; if it fires later, one cancel is sent to the agent.
        return RunEraseRequest("EraseRegion", callback, cancellationToken, requestId => _client
            .EraseRegion(dwDriveId, dwRegionNumber, sem, analyzeOnly, requestId, identity, RecordReference(analyzeOnly)));
    }

    /// <inheritdoc/>
    public bool EraseDisk(uint dwDriveId, EraseMethod sem, bool analyzeOnly, DiskCallback callback, CancellationToken cancellationToken = default, EraseTargetIdentity? identity = null, bool formatAfterErase = false)
    {
        // Same cancellation behaviour as EraseRegion; formatAfterErase is forwarded to the agent.
        return RunEraseRequest("EraseDisk", callback, cancellationToken, requestId => _client.EraseDisk(dwDriveId, sem, analyzeOnly, requestId, identity, RecordReference(analyzeOnly), formatAfterErase));
    }

    /// <inheritdoc/>
    public long GetMillisecondsForGigabyteDeletion(string tempfile)
    {
        return _client.GetMillisecondsForGigabyteDeletion(tempfile);
    }

    /// <inheritdoc/>
    public bool WriteToLog(string logEntry)
    {
        return _client.WriteToLog(logEntry);
    }

    /// <inheritdoc/>
    public int DelFromWebcacheV01(string path, string toDelete)
    {
        return _client.DelFromWebcacheV01(path, toDelete);
    }

    /// <inheritdoc/>
    public List<string> WhoIsLocking(string path)
    {
        return _client.WhoIsLocking(path);
    }

    /// <inheritdoc/>
    public int GetMaxActionsPossible()
    {
        // UI runs locally; preserve local heuristic.
        return Environment.ProcessorCount;
    }

    /// <inheritdoc/>
    public bool IsAdministratorNoCache(string username)
    {
        // Ignores username and returns Helper.IsStartedAsAdministrator for the local process.
        return Helper.IsStartedAsAdministrator;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Uses the same monitor as EnsureProgressHandlerAttached, so attach and detach cannot
        // interleave.
        lock (_activeCallbacks)
        {
            if (_progressHandlerAttached)
            {
                _client.ProgressChanged -= OnProgressUpdate;
                _progressHandlerAttached = false;
            }
        }

        // Any RunRequest still in progress will find its entry gone in its finally block, where
        // TryRemove just returns false.
        _activeCallbacks.Clear();
        _disposed = true;
    }
}
