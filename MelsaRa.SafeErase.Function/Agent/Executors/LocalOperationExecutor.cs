/*
 * Runs every erasure, trash, move and query operation inside the calling process, forwarding each
 * one to the static Eal functions or SafeEraseEngine. Each erase entry point follows the same
 * guard order: a paused check, an administrator check for disk-level work, an analyze-only
 * short-circuit, then a check that the target exists before the engine is called. A run is
 * recorded by calling BeginErasureRecord, optionally SetErasureRecordTask, then the erase
 * operations, then CompleteErasureRecord. In between, the session kept under _recordLock is looked
 * up by each operation, and that operation's callback or engine call is wrapped by the session.
 * Failures are logged and also sent to the service logging callback; they come back as false, 0,
 * 1, -1 or null and are never rethrown, apart from the few exception types the record-chain query
 * lets through.
 */
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Function.Browser.WebCache;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.ResetForSale;

namespace MelsaRa.SafeErase.Function.Agent.Executors
{
    using System;
    using System.IO;
    using MelsaRa.SafeErase.Function.Core;
    using MelsaRa.SafeErase.Function.Utilities;
    using MelsaRa.SafeErase.Function.Utilities.FileSystem;
    using MelsaRa.SafeErase.Function.Browser.WebCache;
    using MelsaRa.SafeErase.Function.Platform;
    using static MelsaRa.SafeErase.Function.Platform.Eal;
    using MelsaRa.SafeErase.Function.Reporting.Records;
    using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
    using MelsaRa.SafeErase.Function.Agent;
    using MelsaRa.SafeErase.Function.ResetForSale;
    using MelsaRa.Shared.Lib.Base;
    using Logging = MelsaRa.Shared.Lib.Base.Logging;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Principal;

    /// <summary>
    /// Local (no-agent) operation executor that runs all operations in-process.
    /// </summary>
    public class LocalOperationExecutor : IOperationExecutor, IDisposable
    {
        /// <summary>
        /// Used only by the timing wipe in GetMillisecondsForGigabyteDeletion; every other
        /// operation calls static members of SafeEraseEngine or Eal.
        /// </summary>
        private readonly SafeEraseEngine _engine;
        /// <summary>
        /// Holds the result of the latest EnumerateTrashFiles call. It is replaced on each
        /// enumeration and emptied on failure and on Dispose.
        /// </summary>
        private List<string> _trashFileList;
        /// <summary>
        /// Read at the start of each operation; when true the operation logs a warning and returns
        /// false without reaching the engine.
        /// </summary>
        private bool _isPaused;
        /// <summary>
        /// Makes Dispose run its cleanup once; repeated calls return at once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Refreshes the drive list on construction.
        /// </summary>
        public LocalOperationExecutor() : this(refreshDrives: true) { }

        /// <summary>
        /// Passing false skips the Eal drive rescan, so constructing the executor does not query
        /// the drives.
        /// </summary>
        internal LocalOperationExecutor(bool refreshDrives)
        {
            _engine = new SafeEraseEngine();
            _trashFileList = new List<string>();
            _isPaused = false;
            _disposed = false;
            if (refreshDrives)
            {
                // Rescans through Eal so that later drive and region queries see the drives
                // present now.
                RefreshDrives();
            }
            Logging.Internals.Log?.Info("LocalOperationExecutor initialized (agent-less mode)");
        }

        // -----------------------------------------------------------------------------
        // ERASURE RECORD (local mode)
        //
        // In-process there is no callback server to observe the stream, so the executor
        // wraps each erasure itself. The target kind cannot be announced (no interface
        // names a whole disk apart from a region) and is decided here instead, from what
        // the run was asked to erase.
        // -----------------------------------------------------------------------------
        private readonly object _recordLock = new object();
        /// <summary>
        /// The session that erase operations write into, guarded by _recordLock. BeginErasureRecord
        /// sets it, and CompleteErasureRecord clears it only when the ids match.
        /// </summary>
        private ErasureRecordSession _record;
        /// <summary>
        /// Task label handed to the list and move observers. It is reset to null by each
        /// BeginErasureRecord, so a label from an earlier run is not carried over.
        /// </summary>
        private string _recordTask;

        /// <summary>Starts the erasure record for an Erase run this executor is about to start.</summary>
        public Guid? BeginErasureRecord(ErasureRecordStart start)
        {
            try
            {
                // The operator is the current Windows account name and no owner is passed. Any
                // exception from the recorder falls to the catch below.
                var session = ErasureRecordRecorder.Local.Begin(
                    start, WindowsIdentity.GetCurrent().Name, owner: null);
                // The session and the task reset are published together under the lock, so an
                // observer built concurrently never pairs the new session with the previous run's
                // task.
                lock (_recordLock)
                {
                    _record = session;
                    _recordTask = null;
                }
                return session.RecordId;
            }
            catch (Exception ex)
            {
                // Losing the record must never lose the erasure. The run goes ahead
                // and the form reports that this one could not be recorded.
                Logging.Internals.Log?.Error(ex, "BeginErasureRecord failed: the run has no erasure record");
                // A null id tells the caller that no record exists for this run. The erase
                // operations themselves still go ahead.
                return null;
            }
        }

        /// <summary>
        /// Meant to be called between BeginErasureRecord and the erase calls. ObserveList reads the
        /// label when each operation starts, so changing it mid-operation does not relabel that
        /// operation.
        /// </summary>
        public void SetErasureRecordTask(string task)
        {
            lock (_recordLock) _recordTask = task;
        }

        public ErasureRecordResult CompleteErasureRecord(Guid recordId, ErasureRecordEnd end)
        {
            // The stored session is dropped only when its id matches, so completing an older id
            // cannot detach a newer run's session. The recorder call below then runs outside the
            // lock.
            lock (_recordLock)
            {
                if (_record != null && _record.RecordId == recordId) _record = null;
            }
            try
            {
                // Finishes the record with the given end data. On any exception the failure is
                // logged and null is returned instead of a result.
                return ErasureRecordRecorder.Local.Complete(recordId, end, owner: null);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, $"CompleteErasureRecord {recordId} failed");
                return null;
            }
        }

        /// <summary>
        /// Reports the signing state of the local recorder's sealer, whatever it is.
        /// </summary>
        public RecordSigningStatus GetErasureRecordSigning()
            => RecordSigningStatus.Of(ErasureRecordRecorder.Local.Sealer);

        // No Agent running, so there is no service that could be told to sign with a key.
        public RecordSigningStatus SetErasureRecordSigningCertificate(
            string thumbprint, out string error)
        {
            // Always refuses with this message and returns the current signing status unchanged;
            // the thumbprint is not used.
            error = "Only the Agent service signs with a company certificate.";
            return GetErasureRecordSigning();
        }

        public ErasureRecordChainReport GetErasureRecordChain()
        {
            try
            {
                // Returns null when the local recorder has no chain; otherwise returns the chain's
                // verification report.
                return ErasureRecordRecorder.Local.Chain?.Verify();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logging.Internals.Log?.Warning("GetErasureRecordChain: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null on success or the exception message for the listed failure types. The
        /// current Windows account name is passed as the one deleting.
        /// </summary>
        public string DeleteErasureRecord(Guid recordId)
        {
            try
            {
                ErasureRecordRecorder.Local.DeleteRecord(
                    recordId, WindowsIdentity.GetCurrent().Name);
                return null;
            }
            catch (Exception ex) when (ex is InvalidOperationException
                                    || ex is KeyNotFoundException
                                    || ex is IOException
                                    || ex is UnauthorizedAccessException
                                    || ex is TimeoutException)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Always returns this refusal; both arguments are ignored and nothing is stored.
        /// </summary>
        public string SetErasureRecordTimestamping(bool enabled, string url)
            => "Only the Agent service keeps the timestamp setting.";

        /// <summary>
        /// The return value is the count of records StampPending reports as found. It is 0 when the
        /// store has no folder or no timestamp settings are configured, and -1 after an I/O or
        /// access error.
        /// </summary>
        public int StampPendingErasureRecords()
        {
            try
            {
                var folder = ErasureRecordRecorder.Local.Store.Folder;
                // No store folder means there is nothing to scan, so the result is 0 rather than
                // an error.
                if (folder == null) return 0;
                var pending = ErasureRecordSigning.Timestamps(
                    ErasureRecordSigningSettings.ForThisComputer());
                // A null set of timestamp settings also yields 0.
                if (pending == null) return 0;

                // Scans the store folder for files matching *.oose. A reported problem is only
                // logged and does not change the returned count.
                var (found, problem) = RecordTimestamping.StampPending(folder, pending, "*.oose", 500);
                if (problem != null)
                    Logging.Internals.Log?.Warning("StampPendingErasureRecords: " + problem);
                return found.Count;
            }
            catch (Exception ex) when (ex is IOException
                                    || ex is UnauthorizedAccessException)
            {
                Logging.Internals.Log?.Warning("StampPendingErasureRecords: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Exposes the active session to internal callers, using the same lookup that non-analyze
        /// operations use.
        /// </summary>
        internal ErasureRecordSession CurrentErasureRecord
            => CurrentRecord(analyzeOnly: false);

        /// <summary>
        /// The record to write into, or none.
        ///
        /// Analyze runs end here and never reach the recorder.
        /// </summary>
        private ErasureRecordSession CurrentRecord(bool analyzeOnly)
        {
            // Analyze runs get no session, so nothing they do is written into a record even while
            // one is open.
            if (analyzeOnly) return null;
            // Reads the session under the lock because BeginErasureRecord and
            // CompleteErasureRecord replace it from other calls.
            lock (_recordLock) return _record;
        }

        /// <summary>
        /// Returns the caller's callback unchanged, possibly null, when there is no session.
        /// Otherwise it returns the session's observer, tagged with the current task and wrapping
        /// that callback.
        /// </summary>
        private ListCallback ObserveList(bool analyzeOnly, ListCallback callback)
        {
            var record = CurrentRecord(analyzeOnly);
            string task;
            // The task is read in a second lock acquisition after the session lookup.
            lock (_recordLock) task = _recordTask;
            return record == null ? callback : record.ObserveList(task, callback);
        }

        // -----------------------------------------------------------------------------
        // IOperationExecutor compliance
        // -----------------------------------------------------------------------------

        /// <summary>Always available: the engine is in-process.</summary>
        public bool IsAvailable => true;

        /// <summary>Always responds.</summary>
        public bool Ping() => true;

        // -----------------------------------------------------------------------------
        // Non-interface operations (unique to local executor)
        // -----------------------------------------------------------------------------

        public bool IsEalReady() => true;

        /// <summary>
        /// Triggers Eal's drive rescan; the constructor calls this unless told not to.
        /// </summary>
        public void RefreshDrives() => Eal.RefreshDrives();

        /// <summary>No agent process to redirect: the whole run is this process.</summary>
        public string SetAgentLogFolder(string folder) => null;

        /// <summary>
        /// Always returns null; the local executor runs no Reset for Sale check.
        /// </summary>
        public ResetForSaleCheck CheckResetForSale(ResetForSaleRequest request) => null;

        /// <summary>
        /// Always returns null; no preparation is done locally.
        /// </summary>
        public ResetForSaleCheck PrepareResetForSale(ResetForSaleRequest request) => null;

        /// <summary>
        /// Always returns false, because there is no Reset job to cancel.
        /// </summary>
        public bool CancelResetForSale() => false;

        /// <summary>
        /// The local no-agent build has no helper process to run a Reset job in,
        /// so the request is declined explicitly.
        /// </summary>
        public string StartResetForSale(string jobId) => "No agent";

        /// <summary>
        /// Forwards to Eal; the count reflects the drive list as of the last RefreshDrives.
        /// </summary>
        public uint GetDriveCount() => Eal.GetDriveCount();

        /// <summary>
        /// Forwards the region count for the given disk to Eal.
        /// </summary>
        public uint GetDriveRegionsCount(uint diskId) => Eal.GetDriveRegionsCount(diskId);

        /// <summary>
        /// A missing drive is turned into an empty DriveProperty, so callers can test FileName
        /// without a null check; EraseDisk relies on this.
        /// </summary>
        public DriveProperty GetDriveProperty(uint driveNumber)
            => Eal.GetDriveProperty(driveNumber) ?? new DriveProperty();
        /// <summary>
        /// Forwards to Eal with no null replacement, unlike GetDriveProperty.
        /// </summary>
        public DriveProperty[] GetAllDriveProperties() => Eal.GetAllDriveProperties();

        /// <summary>
        /// May return null for an unknown disk or region; EraseFreespace and EraseRegion treat null
        /// as not found.
        /// </summary>
        public RegionProperty GetRegionProperty(uint diskId, uint regionNumber)
            => Eal.GetRegionProperty(diskId, regionNumber);


        /// <summary>
        /// Enumerates trash files using the engine's enumeration of the Recycle Bin
        /// </summary>
        public int EnumerateTrashFiles(string userSid, bool getRecycleBinFolderPerDrive,
                                       out string[] files)
        {
            Logging.Internals.Log?.Info("EnumerateTrashFiles");
            try
            {
                Logging.Internals.Log?.Info("Starting trash file enumeration", new Dictionary<string, object>
                {
                    ["userSid"] = userSid,
                    ["getRecycleBinFolderPerDrive"] = getRecycleBinFolderPerDrive
                });

                // The list is cleared and then replaced by a new list, so no entries from an
                // earlier enumeration remain.
                _trashFileList.Clear();
                _trashFileList = SafeEraseEngine.ListTrashFiles(userSid, getRecycleBinFolderPerDrive).ToList();

                Logging.Internals.Log?.Info("Trash file enumeration completed", new Dictionary<string, object>
                {
                    ["userSid"] = userSid,
                    ["fileCount"] = _trashFileList.Count
                });

                // The caller gets an array copy, and the returned count equals its length.
                files = _trashFileList.ToArray();
                return _trashFileList.Count;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, "Trash file enumeration failed", new Dictionary<string, object>
                {
                    ["userSid"] = userSid
                });
                // Errors also go to the service logging callback so the host sees them.
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, "EnumerateTrashFiles error: " + ex.Message);
                _trashFileList.Clear();
                // A failure returns an empty array and 0, the same result as an empty Recycle Bin.
                files = Array.Empty<string>();
                return 0;
            }
        }

        /// <summary>
        /// Wipes the trash of a user SID.
        /// </summary>
        public bool ProcessTrash(string userSid, EraseMethod sem, bool analyzeOnly,
                                 ListCallback callback)
        {
            Logging.Internals.Log?.Info("ProcessTrash");
            // A paused executor refuses the run before any logging of parameters or engine work.
            if (_isPaused)
            {
                Logging.Internals.Log?.Warning("ProcessTrash: operation paused");
                return false;
            }

            try
            {
                Logging.Internals.Log?.Info("Starting trash processing", new Dictionary<string, object>
                {
                    ["userSid"] = userSid,
                    ["method"] = sem.ToString(),
                    ["analyzeOnly"] = analyzeOnly,
                    ["hasCallback"] = callback != null
                });

                // Analyze-only returns true without enumerating or touching the trash, so nothing
                // is counted.
                if (analyzeOnly)
                {
                    Logging.Internals.Log?.Info("Trash processing analyze-only mode", new Dictionary<string, object>
                    {
                        ["userSid"] = userSid
                    });
                    return true;
                }

                // analyzeOnly is always false at this point, so ObserveList wraps the callback
                // whenever a record session is open.
                var result = SafeEraseEngine.WipeTrash(userSid, sem, analyzeOnly,
                                                       ObserveList(analyzeOnly, callback));

                Logging.Internals.Log?.Info("Trash processing completed", new Dictionary<string, object>
                {
                    ["userSid"] = userSid,
                    ["method"] = sem.ToString(),
                    ["success"] = result
                });

                return result;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, "Trash processing failed", new Dictionary<string, object>
                {
                    ["userSid"] = userSid,
                    ["method"] = sem.ToString()
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, "ProcessTrash error: " + ex.Message);
                // Any exception from the engine or the observer ends as false after being logged
                // and forwarded.
                return false;
            }
        }

        /// <summary>
        /// Erases free space on a drive region using the engine directly.
        /// Validates the region exists before calling the engine.
        /// </summary>
        public bool EraseFreespace(uint diskId, uint regionNumber, bool analyzeOnly,
                                   bool doClusterTips, bool doFsRecords, bool doFreeSpace,
                                   EraseMethod sem, FreeSpaceCallback callback = null,
                                   EraseTargetIdentity identity = null)
        {
            Logging.Internals.Log?.Info("EraseFreespace");
            // The paused check comes before the administrator check, so a paused executor reports
            // pause even without rights.
            if (_isPaused)
            {
                Logging.Internals.Log?.Warning("EraseFreespace: operation paused");
                return false;
            }

            // Check administrator privileges before attempting disk operations
            if (!Helper.IsStartedAsAdministrator)
            {
                // Missing rights fail fast outside the try block, so nothing is sent to the
                // engine.
                var errorMessage = "EraseFreespace requires administrator privileges";
                Logging.Internals.Log?.Error(errorMessage, new Dictionary<string, object>
                {
                    ["diskId"] = diskId,
                    ["regionNumber"] = regionNumber,
                    ["requiredPrivilege"] = "Administrator"
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, errorMessage);
                return false;
            }

            try
            {
                Logging.Internals.Log?.Info("Starting free space erasure", new Dictionary<string, object>
                {
                    ["diskId"] = diskId,
                    ["regionNumber"] = regionNumber,
                    ["method"] = sem.ToString(),
                    ["doClusterTips"] = doClusterTips,
                    ["doFsRecords"] = doFsRecords,
                    ["doFreeSpace"] = doFreeSpace,
                    ["analyzeOnly"] = analyzeOnly,
                    ["hasCallback"] = callback != null
                });

                // Analyze-only returns true before the region lookup, so analyzing a region that
                // does not exist still reports success.
                if (analyzeOnly)
                {
                    Logging.Internals.Log?.Info("Free space erasure analyze-only mode", new Dictionary<string, object>
                    {
                        ["diskId"] = diskId,
                        ["regionNumber"] = regionNumber
                    });
                    return true;
                }

                // Get region properties first
                var regionProp = GetRegionProperty(diskId, regionNumber);
                // A null region property means the disk or region number is unknown to Eal, and
                // the run fails before the engine is called.
                if (regionProp == null)
                {
                    var errorMessage = $"Region {regionNumber} on disk {diskId} not found";
                    Logging.Internals.Log?.Error(errorMessage, new Dictionary<string, object>
                    {
                        ["diskId"] = diskId,
                        ["regionNumber"] = regionNumber
                    });
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, errorMessage);
                    return false;
                }

                // Derive volume path from drive letter
                var volumePath = GetVolumePath(regionProp);
                // The volume path is used only for this check and for logging; a region with
                // neither a drive letter nor a device name is refused.
                if (string.IsNullOrEmpty(volumePath))
                {
                    var errorMessage = $"No volume path found for region {regionNumber} on disk {diskId}";
                    Logging.Internals.Log?.Error(errorMessage, new Dictionary<string, object>
                    {
                        ["diskId"] = diskId,
                        ["regionNumber"] = regionNumber
                    });
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, errorMessage);
                    return false;
                }

                Logging.Internals.Log?.Debug("Volume path resolved", new Dictionary<string, object>
                {
                    ["diskId"] = diskId,
                    ["regionNumber"] = regionNumber,
                    ["volumePath"] = volumePath
                });

                // The parameter block carries the caller's callback. It is replaced below when a
                // record session wraps the run.
                var param = new EraseFreeSpaceParam
                {
                    DriveId = diskId,
                    RegionNumber = regionNumber,
                    Method = sem,
                    DoClusterTips = doClusterTips,
                    DoFsRecords = doFsRecords,
                    DoFreeSpace = doFreeSpace,
                    Callback = callback,
                    RegionProp = regionProp,
                    Identity = identity
                };
                // analyzeOnly is false here, so a session is returned whenever one is open.
                var record = CurrentRecord(analyzeOnly);
                // With a session, the record receives the disk and region as int, and a delegate
                // that swaps its observer into param.Callback before calling Eal. The engine then
                // reports through the record's observer rather than straight to the caller's
                // callback.
                var result = record == null
                    ? Eal.EraseFreeSpace(param)
                    : record.EraseFreeSpace(
                        (int)diskId, (int)regionNumber, sem, callback,
                        observe => { param.Callback = observe; return Eal.EraseFreeSpace(param); });

                // The result from either path is logged together with the resolved volume path.
                Logging.Internals.Log?.Info("Free space erasure completed (disk {0}, region {1}, volume {2}, method {3}): success {4}",
                        diskId, regionNumber, volumePath, sem, result);

                return result;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, "Free space erasure failed", new Dictionary<string, object>
                {
                    ["diskId"] = diskId,
                    ["regionNumber"] = regionNumber,
                    ["method"] = sem.ToString()
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, "EraseFreespace error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Processes a list of files or folders using the engine directly.
        /// Forwards <paramref name="followLinks"/> to the engine.
        /// </summary>
        public bool RunList(string[] paths, EraseMethod sem, bool analyzeOnly,
                            ListCallback callback, bool followLinks = false)
        {
            Logging.Internals.Log?.Info("RunList");
            // Paused runs return false before the path list is inspected.
            if (_isPaused)
            {
                Logging.Internals.Log?.Warning("RunList: operation paused");
                return false;
            }

            try
            {
                Logging.Internals.Log?.Info("Starting file list processing", new Dictionary<string, object>
                {
                    ["method"] = sem.ToString(),
                    ["analyzeOnly"] = analyzeOnly,
                    ["followLinks"] = followLinks,
                    ["pathCount"] = paths.Length,
                    ["hasCallback"] = callback != null
                });

                // An empty path list is an error (false), not a successful run with nothing to do.
                if (paths.Length == 0)
                {
                    var errorMessage = "RunList: no paths provided";
                    Logging.Internals.Log?.Error(errorMessage, new Dictionary<string, object>
                    {
                        ["pathCount"] = paths.Length
                    });
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, errorMessage);
                    return false;
                }

                // Analyze-only returns true without passing the paths to Eal.
                if (analyzeOnly)
                {
                    Logging.Internals.Log?.Info("File list processing analyze-only mode", new Dictionary<string, object>
                    {
                        ["pathCount"] = paths.Length
                    });
                    return true;
                }

                Logging.Internals.Log?.Debug("Processing file paths", new Dictionary<string, object>
                {
                    ["pathCount"] = paths.Length,
                    ["method"] = sem.ToString()
                });

                // followLinks is passed through as given, and the callback is wrapped by
                // ObserveList when a record session is open.
                var result = Eal.RunList(paths, sem, analyzeOnly,
                                         ObserveList(analyzeOnly, callback), followLinks);

                Logging.Internals.Log?.Info("File list processing completed", new Dictionary<string, object>
                {
                    ["method"] = sem.ToString(),
                    ["pathCount"] = paths.Length,
                    ["success"] = result
                });

                return result;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, "File list processing failed", new Dictionary<string, object>
                {
                    ["method"] = sem.ToString(),
                    ["pathCount"] = paths.Length
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, "RunList error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Moves files to a target folder using the engine directly.
        /// </summary>
        public bool MoveFiles(string[] szList, string szTarget, EraseMethod sem,
                              MoveCallback callback = null)
        {
            Logging.Internals.Log?.Info("MoveFiles");

            // Moves have no administrator check and no analyze-only mode; only the pause flag can
            // refuse them.
            if (_isPaused)
            {
                Logging.Internals.Log?.Warning("MoveFiles: operation paused");
                return false;
            }

            try
            {
                Logging.Internals.Log?.Info($"MoveFiles: target={szTarget}, method={sem}");

                // Moves are always treated as non-analyze, so they are recorded whenever a session
                // is open.
                var record = CurrentRecord(analyzeOnly: false);
                // With a session, the move callback is wrapped by ObserveMove and tagged with the
                // current task label.
                var result = Eal.MoveFiles(szList, szTarget, sem,
                                           record == null ? callback : record.ObserveMove(_recordTask, callback));

                Logging.Internals.Log?.Info($"MoveFiles completed: success={result}");
                return result;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, $"MoveFiles failed: target={szTarget}, method={sem}");
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, "MoveFiles error: " + ex.Message);
                return false;
            }
        }



        /// <summary>
        /// Erases a disk partition directly using the engine.
        /// </summary>
        public bool EraseRegion(uint dwDriveId, uint dwRegionNumber, EraseMethod sem,
                                bool analyzeOnly, DiskCallback callback,
                                System.Threading.CancellationToken cancellationToken = default,
                                EraseTargetIdentity identity = null)
        {
            Logging.Internals.Log?.Info("EraseRegion");
            // Same guard order as the other disk operations: pause first, then administrator
            // rights, then the target check.
            if (_isPaused)
            {
                Logging.Internals.Log?.Warning("EraseRegion: operation paused");
                return false;
            }

            // Check administrator privileges before attempting disk operations
            if (!Helper.IsStartedAsAdministrator)
            {
                // Missing rights return false before the target is looked up.
                var errorMessage = "EraseRegion requires administrator privileges";
                Logging.Internals.Log?.Error(errorMessage, new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["regionNumber"] = dwRegionNumber,
                    ["requiredPrivilege"] = "Administrator"
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, errorMessage);
                return false;
            }

            try
            {
                Logging.Internals.Log?.Info("Starting region erasure", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["regionNumber"] = dwRegionNumber,
                    ["method"] = sem.ToString(),
                    ["analyzeOnly"] = analyzeOnly,
                    ["hasCallback"] = callback != null
                });

                // Validate disk exists before calling engine (prevents GPT library crashes)
                // A service-provided identity names both parts: no drive letter is queried.
                var regionProp = identity == null ? GetRegionProperty(dwDriveId, dwRegionNumber) : null;
                // When an identity is supplied, the region lookup is skipped entirely. Without
                // one, a missing region fails here; region numbers count from zero, so region 0 is
                // the first.
                if (identity == null && regionProp == null)
                {
                    var errorMessage = $"Region {dwRegionNumber} on disk {dwDriveId} not found (region numbers are zero-based)";
                    Logging.Internals.Log?.Error(errorMessage, new Dictionary<string, object>
                    {
                        ["diskId"] = dwDriveId,
                        ["regionNumber"] = dwRegionNumber
                    });
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, errorMessage);
                    return false;
                }
                // Analyze runs get no session, so they always take the direct WipePartition path
                // with analyzeOnly passed through.
                var record = CurrentRecord(analyzeOnly);
                // With a session, the record is told the target is a Partition. The delegate runs
                // WipePartition with the record's observer in place of the caller's callback, and
                // the cancellation token reaches both the record and the engine.
                var result = record == null
                    ? SafeEraseEngine.WipePartition(dwDriveId, dwRegionNumber, sem,
                        analyzeOnly, callback, cancellationToken, identity)
                    : record.EraseDiskOrPartition(
                        RecordTargetKind.Partition, (int)dwDriveId, (int)dwRegionNumber,
                        sem, identity, callback,
                        observe => SafeEraseEngine.WipePartition(dwDriveId, dwRegionNumber,
                            sem, analyzeOnly, observe, cancellationToken, identity),
                        cancellationToken);

                Logging.Internals.Log?.Info("Region erasure completed", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["regionNumber"] = dwRegionNumber,
                    ["method"] = sem.ToString(),
                    ["success"] = result
                });

                return result;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, "Region erasure failed", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["regionNumber"] = dwRegionNumber,
                    ["method"] = sem.ToString()
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, "EraseRegion error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Erases an entire disk directly using the engine, then optionally formats it.
        /// </summary>
        public bool EraseDisk(uint dwDriveId, EraseMethod sem, bool analyzeOnly,
                              DiskCallback callback,
                              System.Threading.CancellationToken cancellationToken = default,
                              EraseTargetIdentity identity = null,
                              bool formatAfterErase = false)
        {
            Logging.Internals.Log?.Info("EraseDisk");
            // Unlike EraseFreespace, disk and region erase do not short-circuit analyze-only; the
            // engine receives the flag itself.
            if (_isPaused)
            {
                Logging.Internals.Log?.Warning("EraseDisk: operation paused");
                return false;
            }

            // Check administrator privileges before attempting disk operations
            if (!Helper.IsStartedAsAdministrator)
            {
                // Missing rights return false before the disk is looked up.
                var errorMessage = "EraseDisk requires administrator privileges";
                Logging.Internals.Log?.Error(errorMessage, new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["requiredPrivilege"] = "Administrator"
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, errorMessage);
                return false;
            }

            try
            {
                Logging.Internals.Log?.Info("Starting disk erasure", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["method"] = sem.ToString(),
                    ["analyzeOnly"] = analyzeOnly,
                    ["formatAfterErase"] = formatAfterErase,
                    ["hasCallback"] = callback != null
                });

                // Validate disk exists before calling engine (prevents GPT library crashes)
                var driveProp = GetDriveProperty(dwDriveId);
                // GetDriveProperty returns an empty DriveProperty for an unknown disk, so an empty
                // FileName marks the disk as not found.
                if (string.IsNullOrEmpty(driveProp.FileName))
                {
                    var errorMessage = $"Disk {dwDriveId} not found";
                    Logging.Internals.Log?.Error(errorMessage, new Dictionary<string, object>
                    {
                        ["diskId"] = dwDriveId
                    });
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, errorMessage);
                    return false;
                }

                Logging.Internals.Log?.Debug("Disk validation passed", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["fileName"] = driveProp.FileName
                });

                // Analyze runs get no session, so they call WipeDisk directly.
                var record = CurrentRecord(analyzeOnly);
                // With a session, the record is told the target is a PhysicalDisk and gets -1 as
                // the region, since the whole disk is the target. formatAfterErase reaches
                // WipeDisk on both paths.
                var result = record == null
                    ? SafeEraseEngine.WipeDisk(dwDriveId, sem, analyzeOnly, callback,
                        cancellationToken, identity, formatAfterErase)
                    : record.EraseDiskOrPartition(
                        RecordTargetKind.PhysicalDisk, (int)dwDriveId, -1,
                        sem, identity, callback,
                        observe => SafeEraseEngine.WipeDisk(dwDriveId, sem, analyzeOnly,
                            observe, cancellationToken, identity, formatAfterErase),
                        cancellationToken);

                Logging.Internals.Log?.Info("Disk erasure completed", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["method"] = sem.ToString(),
                    ["success"] = result
                });

                return result;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, "Disk erasure failed", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["method"] = sem.ToString()
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, "EraseDisk error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets milliseconds required for gigabyte deletion (performance metric).
        /// </summary>
        public long GetMillisecondsForGigabyteDeletion(string tempfile)
        {
            // All failures, including a missing file or any exception, come back as -1.
            try
            {
                // Timing uses wall-clock DateTime.Now around a single WipeFile call.
                var start = DateTime.Now;

                if (File.Exists(tempfile))
                {
                    // The file is wiped once with the Zeros method; only the duration of that call
                    // is measured.
                    _engine.WipeFile(tempfile, EraseMethod.Zeros);
                    var wipeTime = (DateTime.Now - start).TotalMilliseconds;
                    // The file size is read after the wipe and used as the byte count for the
                    // rate.
                    var fileSize = new FileInfo(tempfile).Length;

                    // A zero-length file would divide by zero, so it falls through to -1.
                    if (fileSize > 0)
                    {
                        // Milliseconds per byte are scaled to one GiB (1073741824 bytes). For
                        // example, 500 ms on 104857600 bytes gives 500 / 104857600 × 1073741824 =
                        // 5120.
                        return (long)((wipeTime / fileSize) * (1024 * 1024 * 1024));
                    }
                }

                return -1;
            }
            catch
            {
                // Any exception, including one from WipeFile or FileInfo, yields -1.
                return -1;
            }
        }

        /// <summary>
        /// Provides context-specific logging.
        /// </summary>
        public bool WriteToLog(string logEntry)
        {
            // Forwards the entry to the service logging callback and always reports true.
            ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, logEntry);
            return true;
        }

        /// <summary>
        /// Forward <paramref name="path"/> and target to <see cref="IEHelper"/> for WebCache deletion.
        /// </summary>
        public int DelFromWebcacheV01(string path, string toDelete)
        {
            try
            {
                Logging.Internals.Log?.Info("DelFromWebcacheV01: path=" + path + ", toDelete=" + toDelete);
                int result;

                // Keywords are tested in the order Cookie, History, Cache, without regard to case,
                // and the first match wins. For example, "CookieCache" deletes cookies only; a
                // null toDelete throws and ends in the catch.
                if (toDelete.Contains("Cookie", StringComparison.OrdinalIgnoreCase))
                {
                    result = IEHelper.DelCookiesFromWebCacheV01(path, LogMessage);
                }
                else if (toDelete.Contains("History", StringComparison.OrdinalIgnoreCase))
                {
                    result = IEHelper.DelHistoryFromWebCacheV01(path, LogMessage);
                }
                else if (toDelete.Contains("Cache", StringComparison.OrdinalIgnoreCase))
                {
                    result = IEHelper.DelCacheFromWebCacheV01(path, LogMessage);
                }
                else
                {
                    var errorMessage = "Unknown WebCache delete request: " + toDelete;
                    Logging.Internals.Log?.Error(errorMessage);
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging,
                        0, errorMessage);
                    // An unrecognised request returns 1, the same value as a thrown exception.
                    return 1;
                }

                Logging.Internals.Log?.Info($"DelFromWebcacheV01 completed: result={result}");
                // The IEHelper result is returned as is; its meaning is defined by IEHelper.
                return result;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, "DelFromWebcacheV01 failed: path=" + path + ", toDelete=" + toDelete);
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, "DelFromWebcacheV01 error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Bridges WebCache logging from IEHelper into the service log callback.
        /// </summary>
        private bool LogMessage(string message)
        {
            // Always returns true, so IEHelper treats every message as delivered.
            ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, message);
            return true;
        }

        /// <summary>
        /// Returns the names of the processes locking the given path.
        /// </summary>
        public List<string> WhoIsLocking(string path)
        {
            try
            {
                Logging.Internals.Log?.Debug("WhoIsLocking: checking " + path);
                // Only the process names are kept from the entries FileUtil returns.
                var lockingProcesses = FileUtil.WhoIsLocking(path).Select(q => q.ProcessName).ToList();
                Logging.Internals.Log?.Debug($"WhoIsLocking: found {lockingProcesses.Count} locking processes");
                return lockingProcesses.ToList();
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, "WhoIsLocking failed: path=" + path);
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, "WhoIsLocking error: " + ex.Message);
                // A failure returns an empty list, which looks the same as no process holding the
                // path.
                return new List<string>();
            }
        }

        /// <summary>
        /// Gets the maximum number of actions possible based on system configuration.
        /// </summary>
        public int GetMaxActionsPossible()
        {
            // The limit is the logical processor count of this machine.
            return Environment.ProcessorCount;
        }

        /// <summary>
        /// Returns true if this process was started as administrator.
        /// </summary>
        public bool IsAdministratorNoCache(string username)
        {
            // The username is not used; the answer is whether this process itself runs as
            // administrator.
            return Helper.IsStartedAsAdministrator;
        }

        /// <summary>
        /// Constructs the volume path from the region's drive letter.
        /// </summary>
        private static string GetVolumePath(RegionProperty regionProp)
        {
            // A non-zero drive letter is a code point turned into "X:". For example, 67 gives
            // "C:".
            if (regionProp.DriveLetter != 0)
                return char.ConvertFromUtf32((int)regionProp.DriveLetter) + ":";

            // Without a drive letter, the device name is used as the path.
            if (!string.IsNullOrEmpty(regionProp.DeviceName))
                return regionProp.DeviceName;

            // An empty result makes EraseFreespace refuse the region.
            return string.Empty;
        }

        /// <summary>
        /// Disposes the local operation executor.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing once the flag is set.
            if (_disposed) return;

            Logging.Internals.Log?.Info("LocalOperationExecutor disposing");

            // Clear trash file list
            _trashFileList.Clear();
            // Only the trash list is released; the flag just stops Dispose from running its
            // cleanup again.
            _disposed = true;
        }
    }
}
