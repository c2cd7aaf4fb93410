/*
 * Runs free space wiping of partitions with one worker per physical disk, and turns the native
 * engine's callbacks into UI state events and report rows. StartProcessing resets the static state
 * shared by all workers, groups the task's targets by disk and hands one worker per disk to
 * WorkerManager; each worker's Start walks its partitions and calls
 * ServiceInterface.EraseFreespace for each. Progress arrives through FreeSpaceWipingCallback,
 * which maps processing step flags to status text, item counts and report rows. Force-dismount
 * prompts arrive through PromptCallback, which answers them from the lock-volume setting. Static
 * collections keyed "diskId:regionId" and guarded by ReportSummaryLock keep the free space summary
 * and the region error to one report each, and cap cluster tip error rows per volume.
 */
using System.Globalization;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Orchestration.Threading;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using static MelsaRa.SafeErase.Function.Platform.NativeMethods;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using System.Threading;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands
{
    /// <summary>
    /// One instance handles the partitions of one physical disk and is run by WorkerManager through
    /// Start. All static members are shared by every worker of the current run.
    /// </summary>
    public class FreeSpaceWiping : IWorkerItem
    {
        /// <summary>
        /// Passed to the engine as its analyze flag for every region of this worker.
        /// </summary>
        private readonly bool _analyseOnly;
        private readonly EraseMethod _eraseMethod;
        /// <summary>
        /// The targets of one physical drive, as grouped in StartProcessing. Entries that are not
        /// PartitionTarget are skipped.
        /// </summary>
        private readonly IEnumerable<EraseTarget> _objectToDelete;
        /// <summary>
        /// All targets of the running task. Callbacks identify a region only by disk and region id,
        /// and this list maps those ids back to a target. It stays null until StartProcessing runs.
        /// </summary>
        private static IEnumerable<EraseTarget>? _taskTargets;
        /// <summary>
        /// Disk ids that already got a false answer after a stop was requested. This list is not
        /// guarded by ReportSummaryLock.
        /// </summary>
        private static List<int>? _stopProcessingSentToDisk;
        /// <summary>
        /// Keys "diskId:regionId" whose free space summary row is already in the report. This keeps
        /// the summary to one row per region per run.
        /// </summary>
        private static HashSet<string>? _reportedFreeSpaceSummaryKeys;

        // region keys ("diskId:regionId") that already produced an error report, so a failed region
        // reports exactly once.
        private static HashSet<string>? _regionsWithReportedError;

        // cluster tip wipe errors are reported per file. A volume holding many such files would flood
        // the report with duplicates of the same failure. The first rows of a volume stay listed per
        // file, the remaining file errors are summarized once per volume.
        internal const int MaxClusterTipErrorRowsPerVolume = 50;
        /// <summary>
        /// Per-region count of cluster tip file errors seen by the callback.
        /// ReportUnlistedClusterTipErrors consumes each entry and then removes it.
        /// </summary>
        private static Dictionary<string, int>? _clusterTipFileErrors;
        /// <summary>
        /// Reset to false at the start of each prompt and read after SendQuestionEvent returns.
        /// SetCbLockVolume is the only shown code that sets it to true.
        /// </summary>
        private static bool rememberDecision;

        /// <summary>
        /// Applied to worker and callback threads so that resource strings come out in the
        /// configured culture.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;
        /// <summary>
        /// Guards the summary, region error and cluster tip collections, which callbacks from
        /// several disk workers can reach at the same time.
        /// </summary>
        private static readonly object ReportSummaryLock = new();

        // method actually selected for the run, used to annotate report rows with the solid erase override
        private static EraseMethod _selectedMethod;
        /// <summary>
        /// Progress and result updates for the UI, raised with a null sender because the raising
        /// methods are static.
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs>? FreeSpaceWipingChangedState;
        /// <summary>
        /// Rows for the run report: object name, byte count, result text and disk id.
        /// </summary>
        internal static event EventHandler<InsertItemsIntoReportEventArgs>? InsertItemsIntoReport;

        /// <summary>
        /// Every instance registers the same two static methods as the engine callbacks. The last
        /// instance created wins, and which one that is makes no difference.
        /// </summary>
        internal FreeSpaceWiping(IEnumerable<EraseTarget> objectToDelete,
            EraseMethod eraseMethod, bool analyseOnly)
        {
            // The constructor only stores the targets and settings; the engine is first called
            // from Start.
            _objectToDelete = objectToDelete;
            _eraseMethod = eraseMethod;
            _analyseOnly = analyseOnly;
            ServiceInterface._freespaceWipingCallback = FreeSpaceWipingCallback;
            ServiceInterface._userPrompt = PromptCallback;
        }

        /// <summary>
        /// Runs on a worker thread and processes this disk's targets one after another.
        /// </summary>
        public void Start()
        {
            FreeSpaceEraseOnObjects(_objectToDelete, _eraseMethod, _analyseOnly);
        }

        /// <summary>
        /// Entry point for a run. The shared state is reset before the empty-task check, so keys
        /// from an earlier run never suppress rows in this one. Example: targets on disks 0 and 1
        /// give two workers, and at most maxThreads of them run at once.
        /// </summary>
        public static void StartProcessing(BaseTask task, EraseMethod engineMethod, bool analyzeOnly)
        {
            _taskTargets = task.PredefinedAndUserEraseTargets;
            _selectedMethod = engineMethod;
            // A stop answer is handed out again for every disk in the new run.
            _stopProcessingSentToDisk = [];
            lock (ReportSummaryLock)
            {
                _reportedFreeSpaceSummaryKeys = new(StringComparer.OrdinalIgnoreCase);
                _regionsWithReportedError = new(StringComparer.OrdinalIgnoreCase);
                _clusterTipFileErrors = new(StringComparer.OrdinalIgnoreCase);
            }

            // Only the calling thread is set here; worker and callback threads set the culture
            // themselves.
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            // With no targets, the state stays reset and no worker is started.
            if (!task.PredefinedAndUserEraseTargets.Any())
                return;

            var eraseTargetGroupedByPhysicalDrive =
                Controller.GroupEraseTargetsByDisk(task.PredefinedAndUserEraseTargets);
            var workerItems = eraseTargetGroupedByPhysicalDrive.Select(physicalDrive =>
                new FreeSpaceWiping(physicalDrive.Value, engineMethod, analyzeOnly) as IWorkerItem).ToList();

            // Upper bound on the number of disk workers running at the same time.
            var maxThreads = Constants.GetMaxActionPossibleOneTime();

            WorkerManager.StartExecution(maxThreads, workerItems, default);
        }

        /// <summary>
        /// Processes one disk's targets in list order. A stop request skips the remaining targets
        /// without any report row.
        /// </summary>
        private static void FreeSpaceEraseOnObjects(IEnumerable<EraseTarget> objectsToProcess, EraseMethod method,
            bool analyzeOnly)
        {
            foreach (var eraseTarget in objectsToProcess)
            {
                // The loop continues instead of breaking, so every remaining target is passed over
                // without an engine call or a failure report.
                if (MessageChannel.StopProcessingRequested) continue;
                // Only partition targets carry the disk and region ids the engine needs.
                if (eraseTarget is not PartitionTarget partitionTarget)
                {
                    ServiceInterface.WriteToLog($"Skipping non-partition target: {eraseTarget.DisplayName}");
                    continue;
                }
                // the solid erase override may change the method used for this region
                var effectiveMethod =
                    SolidEraseOverride.GetEffectiveMethod(partitionTarget, method,
                        SharedConfig.UserSettings.SolidErase);
                // Log line naming the drive and region numbers before the engine call.
                ServiceInterface.WriteToLog(
                    $"processing object {partitionTarget.DisplayName} DnR:{partitionTarget.DriveNumber} PNR:{partitionTarget.RegionNumber}");
                // At least one of the three task-wide operations must be selected. Otherwise the
                // region is reported as ignored and no engine call is made.
                if (FreeSpaceWipingTask.Parameter.EraseClusterTips ||
                    FreeSpaceWipingTask.Parameter.EraseFreeSpace ||
                    FreeSpaceWipingTask.Parameter.EraseMFTRecords)
                {
                    var eraseClusterTips = FreeSpaceWipingTask.Parameter.EraseClusterTips;
                    var eraseFsRecords = FreeSpaceWipingTask.Parameter.EraseMFTRecords;
                    var eraseFreeSpace = FreeSpaceWipingTask.Parameter.EraseFreeSpace;

                    bool success;
                    // Kept so that ReportRegionFailure can append the exception text to its
                    // message.
                    Exception? nativeFailure = null;
                    try
                    {
                        // During this call the engine's progress, errors and prompts for this
                        // region come in through FreeSpaceWipingCallback and PromptCallback. The
                        // steps after this call read the counters and error marks those callbacks
                        // left.
                        success = ServiceInterface.EraseFreespace(partitionTarget.DiskId,
                            partitionTarget.RegionId, (int)effectiveMethod,
                            analyzeOnly, eraseClusterTips, eraseFsRecords, eraseFreeSpace,
                            EraseTargetIdentity.From(partitionTarget));
                    }
                    catch (Exception ex)
                    {
                        // engine failures must not escape this worker
                        success = false;
                        // A thrown exception is treated like a false result and reported once
                        // below.
                        nativeFailure = ex;
                    }

                    // Runs for failed and successful regions alike, so that file errors beyond the
                    // row cap still get a summary row. It also removes the region's counter.
                    ReportUnlistedClusterTipErrors(partitionTarget);

                    // a failed region either reported through a callback already, or reports the
                    // native failure here
                    if (!success && !MessageChannel.StopProcessingRequested)
                        ReportRegionFailure(partitionTarget, nativeFailure);
                }
                else
                {
                    // The region gets a report row with 0 bytes and the will-be-ignored text.
                    var ret = new InsertItemsIntoReportEventArgs(partitionTarget.DisplayName, 0,
                        Strings.WillBeIgnoredOnClean, partitionTarget.DiskId);
                    // Raised with a null sender, as are all events of this class.
                    InsertItemsIntoReport?.Invoke(null, ret);

                    // The hint dialog is shown for every target skipped this way, but only if a
                    // question listener is attached.
                    if (MessageChannel.QuestionEventListenersExist)
                    {
                        MessageChannel.QuestionEventArgs questionArgs = new();
                        questionArgs.QuestionParameters.Caption = Strings.Hint;
                        questionArgs.QuestionParameters.MessageText = Strings.SkipFreeSpaceWiping;
                        questionArgs.QuestionParameters.ButtonRightText = Strings.OK;
                        questionArgs.QuestionParameters.ButtonRightResult = Strings.OK;
                        questionArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Info;
                        questionArgs.QuestionParameters.DefaultDialogResult = Strings.OK;
                        // Shows the hint dialog, which offers only an OK button.
                        MessageChannel.SendQuestionEvent(questionArgs, true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first partition in task order whose disk matches and whose region is either
        /// the exact one or the whole disk (-1). Example: with [disk 2 region -1, disk 2 region 3],
        /// a lookup of (2, 3) returns the whole-disk target. Returns null before StartProcessing
        /// and when nothing matches.
        /// </summary>
        private static EraseTarget? GetXmlFileSystemObjectByDiskIdAndRegionId(int diskId, int regionId)
        {
            if (_taskTargets == null)
                return null;

            foreach (var target in _taskTargets)
            {
                // Only partitions carry disk and region ids; other target kinds are skipped.
                if (target is not PartitionTarget partition) continue;
                if (partition.DiskId != diskId) continue;
                if (partition.RegionId == regionId)
                    return target;
                // RegionId -1 stands for the whole disk
                if (partition.RegionId == -1)
                    return target;
            }

            // Null here leaves all names built from the target empty or reduced to their item
            // text.
            return null;
        }

        /// <summary>
        /// Handles every engine callback. It returns false only when a stop was requested; every
        /// other path returns true.
        /// </summary>
        private static bool FreeSpaceWipingCallback(FreeSpaceWipingCallbackData args)
        {
            // The culture is set on whichever thread runs the callback, before any resource string
            // is read.
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            // An immediate stop answers false to every callback. A normal stop answers false only
            // to the first callback of each disk. Example: after a stop, the next callback for
            // disk 1 gets false and disk 1 is recorded; later disk 1 callbacks go on to normal
            // reporting.
            if (MessageChannel.StopProcessingRequested)
            {
                if (MessageChannel.ImmediateStopRequested)
                    return false;

                // the stop request is handed to each disk once
                if (_stopProcessingSentToDisk?.Contains(args.DiskId) != true)
                {
                    _stopProcessingSentToDisk?.Add(args.DiskId);
                    return false;
                }
            }

            // Cancel polls get their answer without any UI or report update.
            if (args.CheckForCancelOnly)
                return true;

            // May be null when the ids match no task target.
            var matchedTarget = GetXmlFileSystemObjectByDiskIdAndRegionId(args.DiskId, args.RegionId);
            // The status text comes from the first matching step flag, in GetStatus's fixed order.
            var status = GetStatus(args);

            // Result starts as the inverse of the error flag, and TimeRemaining is taken as
            // seconds. Example: 125 seconds becomes a TimeSpan of 2 minutes 5 seconds before
            // formatting.
            var eventArgs = new ExecutionEventArgs(FreeSpaceWipingTask.Instance)
            {
                Result = !args.IsErrorOccurred,
                RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.TimeRemaining)),
                ProgressInPercent = args.Progress,
                Status = status,
                TotalBytesToDo = args.TotalBytesAnalyze,
                DiskId = args.DiskId
            };

            // When the engine reports no passes, the pass text stays empty.
            if (args.PassCurrent == 0 && args.PassTotal == 0)
                eventArgs.Pass = string.Empty;
            else
                eventArgs.Pass = string.Format(Strings.NOfM, args.PassCurrent, args.PassTotal);

            // this engine error is reported as a warning and does not stop the run
            if (args.IsErrorOccurred && args.Win32Error == 0x20000984u)
            {
                // The region is not marked as failed here, so a later false result from the engine
                // can still be reported by ReportRegionFailure.
                eventArgs.Result = true;
                eventArgs.IsWarning = true;
                eventArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.Win32Error);
                var volumeName = GetVolumeDisplayName(matchedTarget);
                eventArgs.DatagridViewLogRowMessage = volumeName + ": " + eventArgs.ErrMsg;

                // The warning gets its own report row under the volume's display name.
                InsertItemsIntoReport?.Invoke(null,
                    new InsertItemsIntoReportEventArgs(volumeName, 0, eventArgs.ErrMsg, args.DiskId));

                FreeSpaceWipingChangedState?.Invoke(null, eventArgs);
                return true;
            }

            // The message comes from the Win32 error code, or the generic not-erased text when the
            // code is 0.
            if (args.IsErrorOccurred)
            {
                eventArgs.ErrMsg = args.Win32Error != 0
                    ? ManagedMethods.GetWin32ErrMsg(args.Win32Error)
                    : Strings.FreeSpaceNotErased;
                var volumeLabel = GetVolumeDisplayName(matchedTarget);
                string errorRowObject;

                // a cluster tip file level wipe error belongs to the file row: it must not mark the
                // whole region as failed
                if (!string.IsNullOrEmpty(args.ClusterTipFileName))
                {
                    // The region's counter is incremented on every file error. Errors 1 to 50 get
                    // rows; from the 51st on the callback returns true with no event, and
                    // ReportUnlistedClusterTipErrors later adds one summary for the rest. Example:
                    // 53 errors give 50 rows and a summary for 3.
                    if (CountClusterTipFileError(args.DiskId, args.RegionId) > MaxClusterTipErrorRowsPerVolume)
                        return true;
                    errorRowObject = args.ClusterTipFileName!;
                    eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status}: {args.ClusterTipFileName} {eventArgs.ErrMsg}";
                }
                else
                {
                    // Combines volume and status, using either part alone when the other is empty.
                    // Example: "Data (NTFS) - Erasing free space".
                    errorRowObject = string.IsNullOrEmpty(eventArgs.Status)
                        ? volumeLabel
                        : string.IsNullOrEmpty(volumeLabel)
                            ? eventArgs.Status
                            : volumeLabel + " - " + eventArgs.Status;

                    eventArgs.DatagridViewLogRowMessage = errorRowObject + ": " + eventArgs.ErrMsg;

                    // the region reported its error, the failure report after the run must not repeat it
                    MarkRegionError(args.DiskId, args.RegionId);
                }

                // File-level and region-level errors both get a report row and a finished state
                // event.
                InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(errorRowObject, 0, eventArgs.ErrMsg, args.DiskId));
                eventArgs.ExecutionFinished = true;
                FreeSpaceWipingChangedState?.Invoke(null, eventArgs);
                return true;
            }

            // Each step flag below is checked on its own, without else. A callback that carries
            // several flags runs each matching block in order, and later blocks overwrite fields
            // set by earlier ones.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipEnum))
            {
                eventArgs.DatagridViewLogRowMessage = $"{matchedTarget?.DisplayName}: {eventArgs.Status}";
                // The running count of enumerated files, shown with digit grouping.
                eventArgs.Itemcount = args.ClusterTipFileCurrent.ToString("#,##0");
                // Enumeration updates are flagged so that they stay out of the log.
                eventArgs.SuppressFromLog = true;
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipStartErase))
            {
                // Names the kind of object being erased in this step.
                eventArgs.NameOfFileSystemObject = Strings.Clusters;
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status} {matchedTarget?.DisplayName}";
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipErase))
            {
                // Without a file name, the previous ObjectName stays in place.
                if (!string.IsNullOrEmpty(args.ClusterTipFileName))
                    eventArgs.ObjectName = args.ClusterTipFileName!;
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status} {eventArgs.ObjectName}";
                eventArgs.SuppressFromLog = true;
                // Progress shown as current of total files.
                eventArgs.Itemcount = string.Format(Strings.NOfM,
                    args.ClusterTipFileCurrent.ToString("#,##0"),
                    args.ClusterTipFileTotal.ToString("#,##0"));
            }

            // The completion row names the volume with the count of processed files.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipCompleteErase))
            {
                var objectName = GetVolumeItemName(matchedTarget,
                    string.Format(Strings.ClusterTipsOfFiles, args.ClusterTipFileCurrent.ToString("#,##0", CurrentCulture)));
                eventArgs.ObjectName = objectName;
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status}: {objectName}";
                eventArgs.Itemcount = string.Format(Strings.NOfM,
                    args.ClusterTipFileCurrent.ToString("#,##0"),
                    args.ClusterTipFileTotal.ToString("#,##0"));

                // With a count of 0 the row reads that no cluster tips were overwritten, instead
                // of securely deleted.
                var clusterTipsResult = args.ClusterTipFileCurrent > 0
                    ? Strings.SecurelyDeleted
                    : Strings.ClusterTipsNoneOverwritten;

                InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(objectName,
                    args.TotalBytesErase, clusterTipsResult, args.DiskId));
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATStartErase))
            {
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status} {matchedTarget?.DisplayName}";
                eventArgs.NameOfFileSystemObject = Strings.FileSystemRecords;
            }

            // The item count is set only when the total is positive, so no zero totals are shown.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATErase))
            {
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status} {matchedTarget?.DisplayName}";
                if (args.FreeFSRecordTotal > 0)
                    eventArgs.Itemcount = string.Format(Strings.NOfM,
                        args.FreeFSRecordCurrent.ToString("#,##0"),
                        args.FreeFSRecordTotal.ToString("#,##0"));
            }

            // ntfs is passed as false, so the FAT completion row always gets the not-on-FAT result
            // text, whatever the record counts are.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATCompleteErase))
            {
                eventArgs.ObjectName = matchedTarget?.DisplayName ?? string.Empty;
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status} {eventArgs.ObjectName}";

                var deleteFsRecordObject = GetVolumeItemName(matchedTarget, Strings.DeletedFatRecords);

                InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(deleteFsRecordObject,
                    args.FreeFSTotalBytesErase,
                    FileSystemRecordsResult(false, args.FreeFSRecordCurrent, args.FreeFSRecordTotal),
                    args.DiskId));
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTStartErase))
            {
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status} {matchedTarget?.DisplayName}";
                eventArgs.NameOfFileSystemObject = Strings.FileSystemRecords;
            }

            // Shows record progress only once the engine has reported a record total.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTErase))
            {
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status} {matchedTarget?.DisplayName}";
                eventArgs.ObjectName = matchedTarget?.DisplayName;
                if (args.FreeFSRecordTotal > 0)
                    eventArgs.Itemcount = string.Format(Strings.NOfM,
                        args.FreeFSRecordCurrent.ToString("#,##0"),
                        args.FreeFSRecordTotal.ToString("#,##0"));
            }

            // Both the row name and the result come from the record counts. Example: 120 of 500
            // appends the current-of-total text to the name and gives the partial result; 500 of
            // 500 appends "(500)" and gives the all-records result.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTCompleteErase))
            {
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status} {matchedTarget?.DisplayName}";
                eventArgs.ObjectName = matchedTarget?.DisplayName;

                InsertItemsIntoReport?.Invoke(null,
                    new InsertItemsIntoReportEventArgs(
                        FileSystemRecordsName(GetVolumeItemName(matchedTarget, Strings.DeletedMFTRecords),
                            args.FreeFSRecordCurrent, args.FreeFSRecordTotal),
                        args.FreeFSTotalBytesErase,
                        FileSystemRecordsResult(true, args.FreeFSRecordCurrent, args.FreeFSRecordTotal),
                        args.DiskId));
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceStartErase))
            {
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status} {matchedTarget?.DisplayName}";
                eventArgs.NameOfFileSystemObject = Strings.Clusters;
            }

            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceErase))
            {
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status} {matchedTarget?.DisplayName}";
                eventArgs.ObjectName = matchedTarget?.DisplayName;
                if (args.FreeClusterTotal > 0)
                    eventArgs.Itemcount = string.Format(Strings.NOfM,
                        args.FreeClusterCurrent.ToString("#,##0"),
                        args.FreeClusterTotal.ToString("#,##0"));
            }

            // Adds the summary row, which InsertFreeSpaceSummaryIntoReport keeps to one per
            // region. The item count here is taken from the file system record counters.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceCompleteErase))
            {
                eventArgs.ObjectName = GetFreeSpaceSummaryObjectName(matchedTarget, args.FreeClusterTotalBytesErase);
                eventArgs.DatagridViewLogRowMessage = $"{eventArgs.Status} {eventArgs.ObjectName}";
                if (args.FreeFSRecordTotal > 0)
                    eventArgs.Itemcount = string.Format(Strings.NOfM,
                        args.FreeFSRecordCurrent.ToString("#,##0"),
                        args.FreeFSRecordTotal.ToString("#,##0"));

                // The object name built above is passed on so that the report row and the log row
                // match.
                InsertFreeSpaceSummaryIntoReport(args, matchedTarget, eventArgs.ObjectName);
            }

            // Ends the region at 100 percent with no remaining time. GetStatus checks RunComplete
            // first, so the status reads free space erased.
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.RunComplete))
            {
                // When the engine reported erased free cluster bytes, the summary row is added
                // here too. If FreeSpaceCompleteErase already inserted it, the key check drops the
                // repeat.
                var hasFreeClusterBytes = args.FreeClusterTotalBytesErase > 0;
                eventArgs.ObjectName = hasFreeClusterBytes
                    ? GetFreeSpaceSummaryObjectName(matchedTarget, args.FreeClusterTotalBytesErase)
                    : GetVolumeDisplayName(matchedTarget);
                eventArgs.DatagridViewLogRowMessage =
                    AnnotateSolidEraseOverride($"{eventArgs.Status} {eventArgs.ObjectName}", matchedTarget);
                eventArgs.ProgressInPercent = 100;
                eventArgs.ExecutionFinished = true;
                eventArgs.RemainingTime = string.Empty;

                if (hasFreeClusterBytes)
                    InsertFreeSpaceSummaryIntoReport(args, matchedTarget, eventArgs.ObjectName);
            }

            // Every callback that gets this far raises exactly one state event.
            FreeSpaceWipingChangedState?.Invoke(null, eventArgs);
            return true;
        }

        // the free space summary of a region is reported once per run
        static void InsertFreeSpaceSummaryIntoReport(FreeSpaceWipingCallbackData args, EraseTarget? currentXmlFileSystemObject, string? objectName)
        {
            // A null name is rebuilt from the target. A blank name returns before the key is
            // recorded, so a later call that has a name can still add the row.
            objectName ??= GetFreeSpaceSummaryObjectName(currentXmlFileSystemObject, args.FreeClusterTotalBytesErase);

            if (string.IsNullOrWhiteSpace(objectName))
                return;

            // When FreeSpaceReserve reports reserved bytes for the volume letter, a system reserve
            // note is appended; it is formatted with the fixed value 64.
            if (currentXmlFileSystemObject is PartitionTarget partition)
            {
                var volumeLetter = partition.VolumeLetter;
                if (volumeLetter != null && FreeSpaceReserve.BytesFor(volumeLetter) > 0)
                    objectName = objectName + " " + string.Format(Strings.FreeSpace_SystemReserve, 64L);
            }

            // Only the first call per "diskId:regionId" in a run adds the key and raises the row.
            // Example: the first call for "1:2" reports, and the second finds the key and returns.
            // The event is raised outside the lock.
            var label = $"{args.DiskId}:{args.RegionId}";
            lock (ReportSummaryLock)
            {
                if (_reportedFreeSpaceSummaryKeys is null)
                    _reportedFreeSpaceSummaryKeys = new(StringComparer.OrdinalIgnoreCase);

                if (!_reportedFreeSpaceSummaryKeys.Add(label))
                    return;
            }

            var ret = new InsertItemsIntoReportEventArgs(objectName, args.FreeClusterTotalBytesErase,
                AnnotateSolidEraseOverride(Strings.FreeSpaceErased, currentXmlFileSystemObject),
                args.DiskId);
            InsertItemsIntoReport?.Invoke(null, ret);
        }

        // marks report rows of a partition with the solid erase override applied to it
        private static string AnnotateSolidEraseOverride(string message, EraseTarget? target)
        {
            // Rows that are not about partitions pass through unchanged.
            if (target is not PartitionTarget)
                return message;
            // Annotated against the method selected for the run, with the current solid erase
            // setting.
            return SolidEraseOverride.Annotate(message, target, _selectedMethod,
                SharedConfig.UserSettings.SolidErase);
        }

        // names the summary row: volume name with the erased byte count
        private static string GetFreeSpaceSummaryObjectName(EraseTarget? currentXmlFileSystemObject, long bytesErased)
        {
            // An empty volume name gives an empty result, which makes
            // InsertFreeSpaceSummaryIntoReport skip the row.
            var volumeName = GetVolumeDisplayName(currentXmlFileSystemObject);
            if (string.IsNullOrWhiteSpace(volumeName))
                return string.Empty;

            // Example: 1073741824 bytes gives the volume name, the byte count with the culture's
            // digit grouping, the bytes abbreviation and Helper's readable size in parentheses.
            var bytesString = bytesErased.ToString("N0", CurrentCulture);
            var readableSize = Helper.GetReadableFileSize(bytesErased);
            return $"{volumeName} - {bytesString} {Strings.BytesAbbreviation} ({readableSize})";
        }

        /// <summary>
        /// Gives "volume - item", or only the item when the target yields no volume name.
        /// </summary>
        private static string GetVolumeItemName(EraseTarget? currentXmlFileSystemObject, string item)
        {
            var volumeName = GetVolumeDisplayName(currentXmlFileSystemObject);
            if (!string.IsNullOrWhiteSpace(volumeName))
                return volumeName + " - " + item;
            return item;
        }

        /// <summary>
        /// Non-NTFS volumes always get the not-on-FAT text. Otherwise: 0 wiped gives none, 120 of
        /// 500 gives partial, and 500 of 500 or more gives all.
        /// </summary>
        internal static string FileSystemRecordsResult(bool ntfs, long recordsWiped, long recordsTotal)
        {
            if (!ntfs)
                return Strings.FsRecords_NotOnFat;
            if (recordsWiped <= 0)
                return Strings.FsRecords_None;
            return recordsWiped < recordsTotal ? Strings.FsRecords_Partial : Strings.FsRecords_All;
        }

        /// <summary>
        /// Example: 0 wiped keeps the name as it is, 120 of 500 appends the current-of-total text,
        /// and 500 of 500 appends "(500)".
        /// </summary>
        internal static string FileSystemRecordsName(string name, long recordsWiped, long recordsTotal)
        {
            if (recordsWiped <= 0)
                return name;
            if (recordsWiped < recordsTotal)
                return name + " (" + string.Format(Strings.NOfM,
                    recordsWiped.ToString("#,##0"), recordsTotal.ToString("#,##0")) + ")";
            return $"{name} ({recordsWiped:#,##0})";
        }

        /// <summary>
        /// Returns the region's error count after incrementing it, so the first error returns 1.
        /// The dictionary is created on demand if StartProcessing has not run.
        /// </summary>
        private static int CountClusterTipFileError(int diskId, int regionId)
        {
            lock (ReportSummaryLock)
            {
                if (_clusterTipFileErrors is null)
                    _clusterTipFileErrors = new(StringComparer.OrdinalIgnoreCase);

                var key = $"{diskId}:{regionId}";
                _clusterTipFileErrors.TryGetValue(key, out var count);
                count++;
                _clusterTipFileErrors[key] = count;
                return count;
            }
        }

        // summarizes the cluster tip file errors of a volume that got no own report row
        internal static void ReportUnlistedClusterTipErrors(PartitionTarget partitionTarget)
        {
            // Only the errors beyond the cap have no row of their own. Example: a count of 53
            // leaves 3 unlisted, and a count of 50 leaves none, so no summary is made.
            int unlisted;
            var key = $"{partitionTarget.DiskId}:{partitionTarget.RegionId}";
            lock (ReportSummaryLock)
            {
                if (_clusterTipFileErrors is null || !_clusterTipFileErrors.TryGetValue(key, out var count))
                    return;
                // Removing the key means a second call for the same region reports nothing, and a
                // region processed again starts counting from zero.
                _clusterTipFileErrors.Remove(key);
                unlisted = count - MaxClusterTipErrorRowsPerVolume;
            }

            if (unlisted <= 0)
                return;

            var itemName = GetVolumeItemName(partitionTarget, Strings.ErasingClusterTips);
            var errMsg = string.Format(Strings.ClusterTipErrorsNotListed, unlisted.ToString("#,##0", CurrentCulture));
            // Structured log warning with the volume item name and the number of unlisted files.
            Internals.Log?.Warning("Cluster tips on {0}: {1} more files failed without an own report row, see the entries above",
                new object[] { itemName, unlisted });
            InsertItemsIntoReport?.Invoke(null,
                new InsertItemsIntoReportEventArgs(itemName, 0, errMsg, partitionTarget.DiskId));
            // Shows the summary in the UI as a finished, failed cluster tip step.
            FreeSpaceWipingChangedState?.Invoke(null, new ExecutionEventArgs(FreeSpaceWipingTask.Instance)
            {
                Result = false,
                Status = Strings.ErasingClusterTips,
                ErrMsg = errMsg,
                ObjectName = itemName,
                DatagridViewLogRowMessage = itemName + ": " + errMsg,
                DiskId = partitionTarget.DiskId,
                ExecutionFinished = true,
                RemainingTime = string.Empty
            });
        }

        /// <summary>
        /// Recording a region makes ReportRegionFailure skip it; marking it again has no effect.
        /// </summary>
        private static void MarkRegionError(int diskId, int regionId)
        {
            lock (ReportSummaryLock)
            {
                if (_regionsWithReportedError is null)
                    _regionsWithReportedError = new(StringComparer.OrdinalIgnoreCase);
                _regionsWithReportedError.Add($"{diskId}:{regionId}");
            }
        }

        // reports a failed region unless a callback already reported its error
        internal static void ReportRegionFailure(PartitionTarget partitionTarget, Exception? failure)
        {
            // The check and the later MarkRegionError take the lock separately.
            lock (ReportSummaryLock)
            {
                if (_regionsWithReportedError?.Contains($"{partitionTarget.DiskId}:{partitionTarget.RegionId}") ?? false)
                    return;
            }

            // Falls back to the raw display name when the volume name is blank.
            var objectName = GetVolumeDisplayName(partitionTarget);
            if (string.IsNullOrWhiteSpace(objectName))
                objectName = partitionTarget.DisplayName ?? string.Empty;
            // Example: an exception with message "Access denied" gives the not-erased text
            // followed by ": Access denied"; with no exception only the not-erased text is used.
            var errMsg = failure == null || string.IsNullOrWhiteSpace(failure.Message)
                ? Strings.FreeSpaceNotErased
                : Strings.FreeSpaceNotErased + ": " + failure.Message;

            // Marking the region means a repeated call for it returns early.
            MarkRegionError(partitionTarget.DiskId, partitionTarget.RegionId);
            InsertItemsIntoReport?.Invoke(null,
                new InsertItemsIntoReportEventArgs(objectName, 0, errMsg, partitionTarget.DiskId));
            // Shows the region in the UI as finished and failed, with the same message as its
            // report row.
            FreeSpaceWipingChangedState?.Invoke(null, new ExecutionEventArgs(FreeSpaceWipingTask.Instance)
            {
                Result = false,
                Status = Strings.FreeSpaceNotErased,
                ErrMsg = errMsg,
                ObjectName = objectName,
                DatagridViewLogRowMessage = objectName + ": " + errMsg,
                DiskId = partitionTarget.DiskId,
                ExecutionFinished = true,
                RemainingTime = string.Empty
            });
        }

        // display name of a volume, extended by its path when it has no drive letter and by its file system
        private static string GetVolumeDisplayName(EraseTarget? currentXmlFileSystemObject)
        {
            // Example: display name "Backup", no volume letter, path "P" and file system NTFS give
            // "Backup (P) (NTFS)". With an empty display name the path is used alone. The file
            // system is appended even when the name is empty.
            var displayName = currentXmlFileSystemObject?.DisplayName ?? string.Empty;
            if (currentXmlFileSystemObject is PartitionTarget partition)
            {
                if (string.IsNullOrWhiteSpace(partition.VolumeLetter) && !string.IsNullOrWhiteSpace(partition.Path) &&
                    !string.Equals(displayName, partition.Path, StringComparison.OrdinalIgnoreCase))
                    displayName = string.IsNullOrWhiteSpace(displayName)
                        ? partition.Path
                        : displayName + " (" + partition.Path + ")";
                if (!string.IsNullOrWhiteSpace(partition.FileSystem))
                    displayName = displayName + " (" + partition.FileSystem + ")";
            }

            // A name that is only whitespace is returned as empty.
            return string.IsNullOrWhiteSpace(displayName) ? string.Empty : displayName;
        }

        #region prompt callback
        /// <summary>
        /// Only force-dismount prompts are answered; any other reason gets sepaUnknown, and with no
        /// question listener the answer is sepaIgnore. The setting decides the answer: AlwaysAsk
        /// shows the dialog, AlwaysUnlock continues, AlwaysIgnore ignores, and any other value
        /// retries.
        /// </summary>
        private static ESafeErasePromptAnswer PromptCallback(PROMPT_CALLBACK args)
        {

            // Cleared first so that a remember choice from an earlier prompt does not carry over
            // to this one.
            rememberDecision = false;
            if (args.iPromptReason == ESafeErasePrompt.sepForceDismount)
            {
                if (MessageChannel.QuestionEventListenersExist)
                {
                    var target = GetXmlFileSystemObjectByDiskIdAndRegionId(args.iDiskId, args.iRegionId);
                    // Names the volume to dismount in the dialog text, or leaves the name empty
                    // when no target matches.
                    var status = string.Format(Strings.DismountVolumeText, target?.DisplayName ?? string.Empty);

                    MessageChannel.QuestionEventArgs questionArgs = new()
                    {
                        QuestionParameters =
                        {
                            Caption = Strings.UnlockDrive,
                            MessageText = status,
                            ButtonRightText = Strings.Unlock,
                            ButtonRightResult = Strings.Yes,
                            ButtonRightResultChar = Strings.UnlockAbbreviation[0],
                            ButtonMiddleText = Strings.Retry,
                            ButtonMiddleResult = Strings.Retry,
                            ButtonMiddleResultChar = Strings.RetryAbbreviation[0],
                            ButtonLeftText = Strings.Ignore,
                            ButtonLeftResult = Strings.Ignore,
                            ButtonLeftResultChar = Strings.IgnoreAbbreviation[0],
                            MessageIcon = MessageChannel.EIcon.Question,
                            DefaultDialogResult = Strings.Yes,
                            ShowRememberchk = true
                        }
                    };


                    // The string comparisons are exact, so any other value falls through to the
                    // retry branch.
                    if (SharedConfig.UserSettings.CbLockVolume == "AlwaysAsk")
                    {
                        MessageChannel.SendQuestionEvent(questionArgs, true);
                        // A remembered answer is stored in the setting: Yes becomes AlwaysUnlock
                        // and Ignore becomes AlwaysIgnore, so later prompts are answered without a
                        // dialog. Retry keeps AlwaysAsk, and an unrecognized button result is
                        // ignored.
                        if (rememberDecision)
                        {
                            if (MessageChannel.PressedButtonResult == Strings.Yes)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysUnlock";
                                return ESafeErasePromptAnswer.sepaContinue;
                            }
                            if (MessageChannel.PressedButtonResult == Strings.Ignore)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysIgnore";
                                return ESafeErasePromptAnswer.sepaIgnore;
                            }
                            if (MessageChannel.PressedButtonResult == Strings.Retry)
                            {
                                SharedConfig.UserSettings.CbLockVolume = "AlwaysAsk";
                                return ESafeErasePromptAnswer.sepaRetry;
                            }
                            return ESafeErasePromptAnswer.sepaIgnore;
                        }

                        // Without remember, the button maps to the same answers and the setting is
                        // left unchanged.
                        if (MessageChannel.PressedButtonResult == Strings.Yes)
                        {
                            return ESafeErasePromptAnswer.sepaContinue;
                        }
                        if (MessageChannel.PressedButtonResult == Strings.Ignore)
                        {
                            return ESafeErasePromptAnswer.sepaIgnore;
                        }
                        if (MessageChannel.PressedButtonResult == Strings.Retry)
                        {
                            return ESafeErasePromptAnswer.sepaRetry;
                        }
                        return ESafeErasePromptAnswer.sepaIgnore;
                    }
                    else if (SharedConfig.UserSettings.CbLockVolume == "AlwaysUnlock")
                    {
                        return ESafeErasePromptAnswer.sepaContinue;
                    }
                    else if (SharedConfig.UserSettings.CbLockVolume == "AlwaysIgnore")
                    {
                        return ESafeErasePromptAnswer.sepaIgnore;
                    }
                    else
                    {
                        // Reached for any setting value other than the three handled above.
                        return ESafeErasePromptAnswer.sepaRetry;
                    }
                }
                return ESafeErasePromptAnswer.sepaIgnore;
            }
            return ESafeErasePromptAnswer.sepaUnknown;
        }

        /// <summary>
        /// Sets the remember flag that PromptCallback reads right after the dialog returns.
        /// </summary>
        public static void SetCbLockVolume(bool remember)
        {
            rememberDecision = remember;
        }
        #endregion
        /// <summary>
        /// The first flag found in this fixed order wins, starting with RunComplete. Example:
        /// RunComplete together with FreeSpaceCompleteErase gives the free space erased text. No
        /// matching flag gives an empty status.
        /// </summary>
        private static string GetStatus(FreeSpaceWipingCallbackData args)
        {
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.RunComplete))
                return Strings.FreeSpaceErased;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipEnum))
                return Strings.EnumeratingClusterTips;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipStartErase))
                return Strings.ClusterTipsEraseStart;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipErase))
                return Strings.ErasingClusterTips;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.ClusterTipCompleteErase))
                return Strings.FinishedDeletedClusterTips;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATEnum))
                return Strings.EnumeratingFATRecords;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATStartErase))
                return Strings.FATStart;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATErase))
                return Strings.ErasingFATRecords;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FATCompleteErase))
                return Strings.FATEraseComplete;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTEnum))
                return Strings.EnumeratingMFTRecords;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTStartErase))
                return Strings.MFTStart;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTErase))
                return Strings.ErasingMFTRecords;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.MFTCompleteErase))
                return Strings.MFTEraseComplete;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceEnum))
                return Strings.EnumeratingFreeSpace;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceStartErase))
                return Strings.FreeSpaceEraseStarted;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceErase))
                return Strings.ErasingFreeSpace;
            if (args.ProcessStep.HasFlag(FreeSpaceWipingProcessingStep.FreeSpaceCompleteErase))
                return Strings.FreeSpaceErased;
            return string.Empty;
        }
    }
}
