using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration.Commands;
using MelsaRa.SafeErase.Function.Orchestration.Models;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Platform.NativeTypes;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.SafeErase.Resources.Properties;

using TMethod = MelsaRa.SafeErase.Function.Utilities.Constants.TMethod;
using EraseTargets = MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.Function.Orchestration;

public class Controller
{
    private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;
    private static readonly Controller Instance = new();
    private static readonly List<RecordSkippedTarget> _skippedTargets = [];
    private static Queue<BaseTask> _tasksToDo;
    public bool AllTasksFinished = true;
    public static Collection<string> ErrorMessages = [];

    /// <summary>
    /// Confirmed targets per queued task: the targets resolved at
    /// confirmation. The matching task is processed against exactly this snapshot,
    /// so the processed target set always equals the one shown (and laid out) in the
    /// confirmation drawing - never the set re-resolved at execution. Reference-keyed
    /// so object identity is the selection itself: nothing can drift between
    /// confirmation and processing.
    /// </summary>
    /// <remarks>
    /// Keyed on <see cref="ReferenceEqualityComparer.Instance"/> so two equal-by-value
    /// but distinct instances (e.g. AddRange(selected, available) - the same tasks in two
    /// collections) are distinct keys; never rebuild with a default comparer.
    /// </remarks>
    private static Dictionary<BaseTask, List<EraseTargets.EraseTarget>> _confirmedTargets =
        new(ReferenceEqualityComparer.Instance);

    private CancellationTokenSource _cancellationTokenSource;
    private static bool _autoSaveReportAfterExecution;
    private static EraseMethod _engineMethod;
    private static bool _solidEraseOverride;
    private static volatile int _errorCount;
    private static bool _onlyAnalyze;
    private static XmlReport _report;
    private static Guid? _recordId;
    private static ErasureRecordResult _recordResult;
    private static string _recordError;
    private static string _eraseLogFileName;
    private static EraseLogSink _eraseLog;
    private static string _eraseLogError;
    private static string _saveReportFolder;
    private Task _processingTask;

    /// <summary>
    /// Defense in depth: 0 = idle, 1 = a run is in progress. The process is shared
    /// (single instance, engine started twice) and <see cref="Start"/> is synchronous while
    /// the run is asynchronous - so the UI-level check alone can never observe a run still
    /// in preparation.
    /// </summary>
    private static int _runInProgress;

    /// <summary>
    /// Test-only task executor: when set, <see cref="DoWork"/> runs this for
    /// each dequeued task instead of <see cref="ProcessTask"/>, so the queue loop can be
    /// exercised without triggering a real disk wipe.
    /// </summary>
    internal static Action<BaseTask, CancellationToken> TaskExecutorOverride;

    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern EXECUTION_STATE SetThreadExecutionState(
        EXECUTION_STATE esFlags);

    private Controller()
    {
    }

    public static bool AllTaksFinished => Instance.AllTasksFinished;

    /// <summary>
    /// True while an erase run is still being processed. Part of the single-run contract:
    /// a second <see cref="Start"/> must be refused while this is true.
    /// </summary>
    public static bool IsBusy => Instance._processingTask is { IsCompleted: false };

    /// <summary>
    /// True from the moment <see cref="Start"/> accepted a run until that run really ended.
    /// </summary>
    public static bool IsRunInProgress => Volatile.Read(ref _runInProgress) != 0;

    /// <summary>
    /// Whether a file-system process currently owned by the run being prepared or processed
    /// is this task: a target is owned by exactly one confirmed task, so an
    /// interactive dialog of another task must not be able to suspend or terminate it.
    /// </summary>
    public static bool IsPartOfRunningJob(BaseTask task) =>
        IsBusy && _confirmedTargets.ContainsKey(task);

    private async void StartProcessing(IEnumerable<BaseTask> tasksToDo, EraseMethod method,
        bool onlyAnalyze, bool autoSaveReportAfterExecution, string reportSaveFolder, bool isAutoClean)
    {
        try
        {
            await RunAsync(tasksToDo, method, onlyAnalyze, autoSaveReportAfterExecution, reportSaveFolder,
                isAutoClean);
        }
        finally
        {
            // Re-arm the single-run guard when the run really ends -
            // complete, aborted or failed - and never before.
            _confirmedTargets =
                new Dictionary<BaseTask, List<EraseTargets.EraseTarget>>(ReferenceEqualityComparer.Instance);
            SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
            Volatile.Write(ref _runInProgress, 0);
        }
    }

    private async Task RunAsync(IEnumerable<BaseTask> tasksToDo, EraseMethod method,
        bool onlyAnalyze, bool autoSaveReportAfterExecution, string reportSaveFolder, bool isAutoClean)
    {
        Log?.Info("Controller.StartProcessing");
        Log?.Info($"Starting task processing: method={method}, analyzeOnly={onlyAnalyze}, autoSave={autoSaveReportAfterExecution}");
        SetThreadExecutionState(EXECUTION_STATE.ES_SYSTEM_REQUIRED | EXECUTION_STATE.ES_CONTINUOUS);
        _autoSaveReportAfterExecution = autoSaveReportAfterExecution;
        _saveReportFolder = reportSaveFolder;
        _engineMethod = method;
        _onlyAnalyze = onlyAnalyze;
        _tasksToDo = new Queue<BaseTask>(tasksToDo);
        // Snapshot the targets confirmed in the drawing. Tasks and their
        // UserSelectedEraseTargets are both born in the UI session, so the snapshot
        // is exactly the set shown and laid out there - verifiable per task in
        // DoWork (UseConfirmedTargets) instead of assuming it.
        var confirmed = new Dictionary<BaseTask, List<EraseTargets.EraseTarget>>(ReferenceEqualityComparer.Instance);
        foreach (var task in _tasksToDo)
        {
            confirmed.TryAdd(task, task.UserSelectedEraseTargets?.ToList());
        }

        _confirmedTargets = confirmed;
        ErrorMessages = new Collection<string>();
        MessageChannel.StopProcessingRequested = false;
        MessageChannel.ImmediateStopRequested = false;
        _report = CreateReport(method, onlyAnalyze, isAutoClean);
        _solidEraseOverride = SolidEraseOverride.AppliesToAny(_tasksToDo, method,
            SharedConfig.UserSettings.SolidErase);
        if (_solidEraseOverride)
        {
            SolidEraseOverride.ApplyToReportHeader(_report, method);
        }

        _recordId = null;
        _recordResult = null;
        SavedErasureRecordPath = null;
        _recordError = null;
        _eraseLogFileName = null;
        lock (_skippedTargets)
        {
            _skippedTargets.Clear();
        }

        _eraseLogError = null;
        if (SharedConfig.UserSettings.WriteCompleteLog)
        {
            var eraseLogFolder = !string.IsNullOrEmpty(_saveReportFolder) ? _saveReportFolder : SharedConfig.UserSettings.ReportsFolder;
            _eraseLog = EraseLogSink.TryCreate(eraseLogFolder, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"),
                _report.IsAnonymized, 209715200L, SharedConfig.IsFortressMode || SharedConfig.IsBlueCon);
            _eraseLog?.WriteHeader(_report);
            _eraseLogFileName = string.IsNullOrEmpty(_eraseLog?.PrimaryPath) ? null : Path.GetFileName(_eraseLog.PrimaryPath);
            if (_eraseLog is null && !string.IsNullOrEmpty(eraseLogFolder))
            {
                _eraseLogError = eraseLogFolder;
            }
        }

        if (!onlyAnalyze)
        {
            // beginning for the local erasure record - best effort, the report stays untouched
            _recordId = ServiceInterface.BeginErasureRecord(CreateRecordStart(_tasksToDo, method, _report.IsAnonymized, _eraseLogFileName));
            if (_recordId == null)
            {
                _recordError = Strings.ErasureRecordNotCreated;
            }
        }

        ServiceInterface.WriteToLog("Starting task processing");
        _cancellationTokenSource = new CancellationTokenSource();
        _processingTask = Task.Run(() => DoWork(_cancellationTokenSource.Token), _cancellationTokenSource.Token);
        try
        {
            await _processingTask;

            OnWorkCompleted(false);
            Log?.Info("Task processing completed successfully");
        }
        catch (OperationCanceledException)
        {
            OnWorkCompleted(true);
            Log?.Warning("Task processing was cancelled");
        }
        catch (Exception ex)
        {
            _eraseLog?.WriteFooter(_report);
            _eraseLog?.Dispose();
            _eraseLog = null;
            // the erasure record is closed before the exception continues
            CompleteErasureRecord(RecordStatus.Error);
            Log?.Error(ex, "Task processing failed with exception");
            throw; // Re-throw to preserve exception handling behavior
        }
    }

    internal static XmlReport CreateReport(EraseMethod method, bool onlyAnalyze, bool isAutoClean)
    {
        var report = new XmlReport
        {
            Username = WindowsIdentity.GetCurrent().Name,
            DeleteMethod = Constants.MethodTranslations[method],
            DeleteMethodBriefDescription = Constants.MethodBriefDescriptions[method],
            ProductName = Constants.ProductName,
            ProductVersion = Constants.AssemblyFileVersion,
            XmlReportTask = [],
            StartTime = DateTime.Now.ToString(),
            Status = XmlReportStatus.Success,
            ShowLocationAndSignature = SharedConfig.UserSettings.ShowLocationAndSignatureOnReports,
            IsAutoClean = isAutoClean,
            IsAnonymized = SharedConfig.UserSettings.AnonymizeReports,
            ComputerName = Environment.MachineName,
        };

        if (onlyAnalyze)
        {
            report.AnalyzeOnlyWarning = Strings.AnalyseOnlyWarning;
        }

        return report;
    }

    /// <summary>
    /// Starts an erase run. Refused (false) while another run is still being prepared or processed.
    /// </summary>
    public static bool Start(Collection<BaseTask> tasksToDo, EraseMethod method, bool onlyAnalyze,
        bool autoSaveReportAfterExecution, string reportSaveFolder, bool isAutoClean)
    {
        if (Interlocked.CompareExchange(ref _runInProgress, 1, 0) != 0)
        {
            Log?.Warning("Controller.Start refused: an erase operation is already running (OOSE-849).");
            return false;
        }

        Instance.StartProcessing(tasksToDo, method, onlyAnalyze, autoSaveReportAfterExecution, reportSaveFolder,
            isAutoClean);
        return true;
    }

    /// <summary>
    /// Applies what the user actually confirmed: if the task's targets
    /// changed between the confirmation tab and the processing thread, the processed
    /// set is the confirmed snapshot, not a silently expanded or shrunken re-resolve.
    /// </summary>
    private static void UseConfirmedTargets(BaseTask task)
    {
        if (!_confirmedTargets.TryGetValue(task, out var confirmed))
        {
            return;
        }

        var current = task.UserSelectedEraseTargets;
        if (confirmed is null
                ? current is null
                : current is not null && current.SequenceEqual(confirmed, ReferenceEqualityComparer.Instance))
        {
            return;
        }

        Log?.Warning($"Task '{task.Name}' was changed during the erase operation, its confirmed targets are used ({confirmed?.Count ?? 0}).");
        task.UserSelectedEraseTargets = confirmed is null ? null : new Collection<EraseTargets.EraseTarget>([.. confirmed]);
    }

    private void ProcessTask(BaseTask task, CancellationToken cancellationToken = default)
    {
        Log?.Info($"Processing task: {task.GetType().Name}");

        // Reset error count for each new task
        _errorCount = 0;
        _report?.InsertNewReportTask(task);
        ReportProgress(0, new WorkProgress(task, WorkState.NewTask));
        ReportProgress(0, new WorkProgress(task, WorkState.CalculatingObjects));
        // A user who is not the session owner gets their own task skipped (named with the
        // reason). Cross-profile filesystem hardlinks fail with access denied, so there is no partial pass.
        if (SessionUser.IsOtherUser && SessionUser.IsPerUserTask(task))
        {
            var skipMessage = string.Format(Strings.OtherUser_TaskSkipped, SessionUser.ProcessUserName, SessionUser.SessionUserName);
            Log?.Warning($"Task '{task.Name}' skipped: SafeErase runs as {SessionUser.ProcessUserName}, signed in is {SessionUser.SessionUserName} (OOSE-963)");
            Task_InsertItemsIntoReport(this, new InsertItemsIntoReportEventArgs(task.Name, 0, skipMessage));
            ReportProgress(0, new ExecutionEventArgs(task)
            {
                Result = false,
                ObjectName = task.Name,
                DatagridViewLogRowMessage = skipMessage,
                ErrMsg = skipMessage,
            });
            ReportProgress(100, new WorkProgress(task, WorkState.TaskFinished, _errorCount));
            return;
        }

        // Resolve the task's targets: SQLite browser tasks (Edge, Firefox, Chrome, ...) are
        // routed into the database delete path; everything else stays with the generic engine.
        var eraseTargets = task.ResolveEraseTargets();
        var sqlObjects = task.SqLiteModifikationObjects;

        // Keep cookies: applied AFTER ResolveEraseTargets, because that
        // resolver rebuilds the targets from the raw selection and would otherwise wipe
        // the preserved cookie entries before they are ever executed.
        var cookieSql = CookieKeepPlan.Apply(task, SharedConfig.UserSettings.CookiesToKeep,
            ref eraseTargets, ref sqlObjects);
        if (cookieSql.Count > 0)
        {
            Log?.Info(
                $"Cookies of {SharedConfig.UserSettings.CookiesToKeep.Count} domain(s) are kept, " +
                "cookie databases are cleaned with SQL: " + string.Join("; ", cookieSql));
        }

        if (sqlObjects is { Count: > 0 })
        {
            SqLiteDBDelete.ChangedState += Task_ReportProgress;
            SqLiteDBDelete.InsertItemsIntoReport += Task_InsertItemsIntoReport;
            var unsanitizedDatabases = SqLiteDBDelete.DoProcessing(_onlyAnalyze, task, sqlObjects);
            SqLiteDBDelete.ChangedState -= Task_ReportProgress;
            SqLiteDBDelete.InsertItemsIntoReport -= Task_InsertItemsIntoReport;

            // Cookie targets of the executed databases are done by the SQL delete
            // - or are kept entirely. The registry and file/
            // folder targets below still run: a cookie target that carries a
            // companion file (Firefox cookies.db-shm) must be wiped too.
            eraseTargets = CookieKeepPlan.KeepCompanionFiles(eraseTargets,
                unsanitizedDatabases.Intersect(cookieSql, StringComparer.OrdinalIgnoreCase));
        }

        // Registry traces and their hive artefacts are wiped through the engine's own registry paths instead of being folded into the file path.
        var registryTargets = eraseTargets.OfType<RegistryTarget>().ToList();
        if (registryTargets.Count > 0)
        {
            RegistryTraceWiping.ChangedState += Task_ReportProgress;
            RegistryTraceWiping.InsertItemsIntoReport += Task_InsertItemsIntoReport;
            RegistryTraceWiping.StartProcessing(_onlyAnalyze, registryTargets, task);
            RegistryTraceWiping.ChangedState -= Task_ReportProgress;
            RegistryTraceWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
        }

        // Keep only the EraseTargets that the generic Erase method is able to use
        var filesFoldersEraseTargets = EraseTarget.CreateListForSafeEraseEngine(eraseTargets,
            typeof(FolderTarget), typeof(FileTarget));

        if (filesFoldersEraseTargets.Length > 0)
        {
            if (task is SecureMoveTask)
            {
                SecureMove.SecureMoveChangedState += Task_ReportProgress;
                SecureMove.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                if (task.TargetForFileMove is not null)
                {
                    SecureMove.StartProcessing(_engineMethod, filesFoldersEraseTargets, task.TargetForFileMove);
                }

                SecureMove.SecureMoveChangedState -= Task_ReportProgress;
                SecureMove.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
            }
            else
            {
                FileFoldersWiping.FileFoldersWipingChangedState += Task_ReportProgress;
                FileFoldersWiping.InsertItemsIntoReport += Task_InsertItemsIntoReport;
                FileFoldersWiping.StartProcessing(_engineMethod, _onlyAnalyze, filesFoldersEraseTargets,
                    task);
                FileFoldersWiping.FileFoldersWipingChangedState -= Task_ReportProgress;
                FileFoldersWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
            }
        }
        else if (task.Id ==new Guid("{F2451503-CF67-401c-B6EB-1B933781939A}")      //Windows Wipe Files, Windows Windows Explorer, MRU Common Dialog Activity
         || task.Id == new Guid("{de666b05-ed4b-4bea-a16a-50b3b6a3adc3}")      //Internet Explorer Recovery files, Microsoft Windows DirectacldleX.tmp, Microsoft Office temporary files, Microsoft Office
         || task.Id == new Guid("{512FFC26-3417-496a-9D04-9E7BCD20DE09}")			  //Windows Recycle Bin, Windows Recycler, Recycle bin, Vidas lugares de reciclagem de Windows, Paperera de Windows, C:\$Recycle.Bin
         || task.Id == new Guid("{CE1A1A48-1109-4852-9B63-D1BE6AE07DF9}"))  //Temporary Files, Windows Temporary Files, Arquivos Temporários do Windows, Ficheiros temporários do Windows, Tmp-Dateien von Windows
        {
            // Also execute Wiping for Subtasks
            FileFoldersWiping.FileFoldersWipingChangedState += Task_ReportProgress;
            FileFoldersWiping.InsertItemsIntoReport += Task_InsertItemsIntoReport;
            FileFoldersWiping.StartProcessing(_engineMethod, _onlyAnalyze, 
                filesFoldersEraseTargets,task
            );
            FileFoldersWiping.FileFoldersWipingChangedState -= Task_ReportProgress;
            FileFoldersWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
        }

        if (task is DeleteRecyclerTask)
        {
            DeleteTrash.DeleteTrashChangedState += Task_ReportProgress;
            DeleteTrash.InsertItemsIntoReport += Task_InsertItemsIntoReport;
            DeleteTrash.StartProcessing(_engineMethod, _onlyAnalyze);

            DeleteTrash.DeleteTrashChangedState -= Task_ReportProgress;
            DeleteTrash.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
        }


        // Handle specific task types with special requirements
        if (task is FreeSpaceWipingTask freeSpaceWipingTask)
        {
            ServiceInterface.WriteToLog("Task is FreeSpaceWiping");
            FreeSpaceWiping.FreeSpaceWipingChangedState += Task_ReportProgress;
            FreeSpaceWiping.InsertItemsIntoReport += Task_InsertItemsIntoReport;
            FreeSpaceWiping.StartProcessing(task, _engineMethod, _onlyAnalyze);
            FreeSpaceWiping.FreeSpaceWipingChangedState -= Task_ReportProgress;
            FreeSpaceWiping.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
        }

        // Handle specific task types with special requirements
        if (task is DiskEraseTask)
        {
            EraseDisk.DiskEraseChangedState += Task_ReportProgress;
            EraseDisk.InsertItemsIntoReport += Task_InsertItemsIntoReport;
            EraseDisk.StartProcessing(task, _engineMethod, _onlyAnalyze, cancellationToken);
            EraseDisk.DiskEraseChangedState -= Task_ReportProgress;
            EraseDisk.InsertItemsIntoReport -= Task_InsertItemsIntoReport;
        }
        ReportProgress(100, new WorkProgress(task, WorkState.TaskFinished, _errorCount));
    }

    private void DoWork(CancellationToken cancellationToken)
    {
        Thread.CurrentThread.CurrentUICulture = SharedConfig.CurrentCulture;
        AllTasksFinished = false;

        // While the queue drains, the app build's delete-fired rescan
        // observer stays away (Plan-First): the run's own
        // delete already serves the browser panel's applied state.
        using var eraseActivity = EraseActivity.Begin();

        ReportProgress(0, new WorkProgress(WorkState.WorkStarted));
        while (_tasksToDo?.Count > 0 && !MessageChannel.StopProcessingRequested)
        {
            if (MessageChannel.CheckIfWaitForContinue())
            {
                Thread.Sleep(500);
                continue;
            }

            // Check for cancellation between tasks
            cancellationToken.ThrowIfCancellationRequested();

            BaseTask currentTask = null;
            try
            {
                currentTask = _tasksToDo.Dequeue();

                // Use exactly what was confirmed, never a re-resolve.
                UseConfirmedTargets(currentTask);

                // Record which task is running while the erasure record is still open
                // (a completed record cannot be changed) - an abort keeps it.
                if (_recordId.HasValue)
                {
                    ServiceInterface.SetErasureRecordTask(currentTask.Name);
                }

                if (TaskExecutorOverride != null)
                {
                    TaskExecutorOverride(currentTask, cancellationToken);
                }
                else
                {
                    ProcessTask(currentTask, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex, "Error processing task in DoWork");
                Helper.LogException(ex);

                // Report task failure
                if (currentTask is not null && ex is not OperationCanceledException)
                {
                    ReportTaskFailure(currentTask);
                }
            }
        }
    }

    private void ReportTaskFailure(BaseTask task)
    {
        // An exception that escaped while working on a task is a failure, not
        // a skip: the subtask must carry the result, otherwise the validation
        // of the saved erasure record is missing for this task.
        Task_InsertItemsIntoReport(this, new InsertItemsIntoReportEventArgs(task.Name, 0, Strings.EraseRequestFailed));
        ReportProgress(0, new ExecutionEventArgs(task)
        {
            Result = false,
            ExecutionFinished = true,
            ObjectName = task.Name,
            ErrMsg = Strings.EraseRequestFailed,
            DatagridViewLogRowMessage = $"{task.Name} {Strings.EraseRequestFailed}",
        });
    }

    private void Task_ReportProgress(object sender, ExecutionEventArgs e)
    {
        ReportProgress(e.ProgressInPercent, e);
    }

    /// <summary>
    /// Groups erase targets by their disk ID.
    /// </summary>
    /// <param name="targetsToGroup">The targets to group.</param>
    /// <returns>A dictionary mapping disk IDs to lists of targets.</returns>
    public static Dictionary<int, List<EraseTargets.EraseTarget>> GroupEraseTargetsByDisk(IEnumerable<EraseTargets.EraseTarget> targetsToGroup)
    {
        var targetsByDisk = new Dictionary<int, List<EraseTargets.EraseTarget>>();
        foreach (var targetToAdd in targetsToGroup)
        {
            int diskId = targetToAdd switch
            {
                DiskTarget dt => dt.DiskId,
                PartitionTarget pt => pt.DiskId,
                _ => -1
            };

            if (diskId < 0)
            {
                continue;
            }

            if (!targetsByDisk.ContainsKey(diskId))
            {
                targetsByDisk.Add(diskId, []);
            }

            if (targetsByDisk.TryGetValue(diskId, out var diskTargets))
            {
                diskTargets.Add(targetToAdd);
            }
        }

        return targetsByDisk;
    }

    public static event EngineProgressMessage EngineProgressMessage;
    private static void InvokeEngineProgressMessage(EngineProgressEventArgs.EngineProgress e)
    {
        _eraseLog?.Write(e);
        EngineProgressMessage?.Invoke(null, new EngineProgressEventArgs(e));
    }

    public static event EngineFinished EngineFinished;
    private static void SendEngineFinished(EngineProgressEventArgs.EngineProgress e) => EngineFinished?.Invoke(null, new EngineProgressEventArgs(e));

    private void ReportProgress(int percentProgress, object userState)
    {
        ProcessProgressChanged(percentProgress, userState);
    }

    /// <summary>
    /// A failure makes the report at least an error; a cancelled run stays cancelled - a late failure
    /// must never turn an abort into an error. All report writes go through this rule.
    /// </summary>
    internal static XmlReportStatus StatusAfterFailure(XmlReportStatus current) =>
        current == XmlReportStatus.Aborted ? XmlReportStatus.Aborted : XmlReportStatus.Error;

    private static void Task_InsertItemsIntoReport(object sender, InsertItemsIntoReportEventArgs e)
    {
        _report?.InsertNewReportTaskObject(e.ObjectName, e.Size, e.DateTime, e.Result, e.IsSubTask, e.DiskId,
            e.IsTargetEntry);
    }

    private void ProcessProgressChanged(int progressPercentage, object userState)
    {
        if (!ReferenceEquals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
        {
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
        }

        var retVal = new EngineProgressEventArgs.EngineProgress();
        try
        {
            if (progressPercentage is > 0 and < 101)
            {
                retVal.ProgressInPercent = progressPercentage;
            }

            retVal.ErrorCount = _errorCount;

            var e = userState as ExecutionEventArgs;
            if (e is not null)
            {
                // Process ExecutionEventArgs
                if (e.Task is not null)
                {
                    retVal.CurrentTaskName = string.IsNullOrEmpty(e.Task.ProgramName)
                        ? e.Task.Name
                        : e.Task.ProgramName + " " + e.Task.Name;
                    retVal.Task = e.Task;
                    retVal.TaskCount = _report?.XmlReportTask.Length ?? 0;
                }

                if (!string.IsNullOrEmpty(e.NameOfFileSystemObject))
                {
                    retVal.ItemCount = e.NameOfFileSystemObject + ":";
                }

                retVal.CurrentStatus = _cancellationTokenSource?.IsCancellationRequested ?? false
                    ? Strings.CancellationPending
                    : e.Status;
                retVal.CurrentStatusParallelProcessing = _cancellationTokenSource?.IsCancellationRequested ?? false
                    ? Strings.CancellationPending
                    : retVal.CurrentTaskName;

                retVal.CurrentObject = e.ObjectName;
                retVal.ItemCount = e.Itemcount;
                retVal.Pass = e.Pass;
                retVal.TimeLeft = e.RemainingTime;
                retVal.DataAmount = Helper.GetReadableFileSize(e.TotalBytesToDo);
                retVal.DiskId = e.DiskId;
                retVal.ErrorCode = e.ErrorCode;
                retVal.DataGridStatusMessage = retVal.ItemCount;

                // Process different message scenarios
                // For some reason the ErrMsg and DatagridViewLogRowMessage are handled sometimes separately,
                // sometimes together. This makes biggger parts of the code exact the same. Nevertheless, we can react
                // to the presence of the ErrMsg field to get the errors in the top display.
                if (!string.IsNullOrEmpty(e.ErrMsg))
                {
                    retVal.DataGridLogMessage = e.DatagridViewLogRowMessage;
                    retVal.Result = e.Result;
                    retVal.DataGridNextRowIsNewRow = e.ExecutionFinished;
                }
                else if (!string.IsNullOrEmpty(e.DatagridViewLogRowMessage))
                {
                    if (!string.IsNullOrEmpty(e.DatagridViewLogRowMessage))
                    {
                        retVal.DataGridLogMessage = e.DatagridViewLogRowMessage;
                    }

                    retVal.Result = e.Result;
                    retVal.DataGridNextRowIsNewRow = e.ExecutionFinished;
                    retVal.TaskExecutionFinished = e.ExecutionFinished;
                }
                else if (!string.IsNullOrEmpty(e.Status))
                {
                    if (!string.IsNullOrEmpty(e.DatagridViewLogRowMessage))
                    {
                        retVal.DataGridLogMessage = e.DatagridViewLogRowMessage;
                    }

                    retVal.Result = e.Result;
                    retVal.DataGridNextRowIsNewRow = e.ExecutionFinished;
                    retVal.TaskExecutionFinished = e.ExecutionFinished;
                }
                else
                {
                    retVal.DataGridNextRowIsNewRow = false;
                    retVal.TaskExecutionFinished = e.ExecutionFinished;
                }

                // Track error messages
                if (!e.Result && e.DatagridViewLogRowMessage is not null && _report is not null)
                {
                    _report.Status = StatusAfterFailure(_report.Status);
                    ErrorMessages.Add(e.DatagridViewLogRowMessage);
                }

                // A closed-as-failed Windows property dialog is not a failed erase:
                // it keeps the green row in the log, but the report carries the
                // warning - an error still outranks it.
                if (e.Result && e.IsWarning)
                {
                    retVal.IsWarning = true;
                    if (_report is { Status: XmlReportStatus.Success })
                    {
                        _report.Status = XmlReportStatus.Warning;
                    }
                }

                // An "analyzed" or "counted" status line carries no erasure event:
                // it stays in the report, the progress log and the erasure record stay clean.
                if (e.SuppressFromLog)
                {
                    retVal.DataGridLogMessage = null;
                }
            }
            else if (userState is WorkProgress wp)
            {
                // Process WorkProgress
                if (wp.Task is not null)
                {
                    retVal.CurrentTaskName = string.IsNullOrEmpty(wp.Task.ProgramName)
                        ? wp.Task.Name
                        : wp.Task.ProgramName + " " + wp.Task.Name;
                    retVal.Task = wp.Task;
                    retVal.TaskCount = _report?.XmlReportTask.Length ?? 0;
                    retVal.CurrentStatusParallelProcessing = retVal.CurrentTaskName;
                }

                switch (wp.ProgressState)
                {
                    case WorkState.CalculatingObjects:
                        retVal.CurrentStatus = Strings.CalculatingObjectCount;
                        if (!string.IsNullOrEmpty(retVal.ItemCount))
                        {
                            retVal.ItemCount = Strings.ItemCountIsBeingCalculating;
                        }

                        break;

                    case WorkState.CancellationPending:
                        retVal.CurrentStatusParallelProcessing = Strings.CancellationPending;
                        retVal.CurrentStatus = Strings.CancellationPending;
                        break;

                    case WorkState.WorkStarted:
                        retVal.CurrentStatus = Strings.Start;
                        if (_report is not null)
                        {
                            _report.StartTime = DateTime.Now.ToString();
                        }

                        string methodToString = new TMethod(_engineMethod).ToString();
                        if (_solidEraseOverride)
                        {
                            methodToString = SolidEraseOverride.FormatMethodWithOverride(methodToString,
                                new TMethod(EraseMethod.Zeros).ToString());
                        }

                        retVal.DataGridLogMessage = string.Format(Strings.StartingWorkWithMethod, methodToString);
                        retVal.TaskExecutionFinished = true;
                        retVal.Result = true;
                        break;

                    case WorkState.NewTask:
                        retVal.ItemCount = string.Empty;
                        retVal.CurrentStatus = wp?.Task?.Name;
                        retVal.DataGridLogMessage = Strings.StartingNewTask + ": " + retVal.CurrentTaskName;
                        retVal.DataGridStatusMessage = retVal.CurrentTaskName;
                        retVal.TaskExecutionFinished = true;
                        retVal.Result = true;
                        break;

                    case WorkState.CalculatingTimeStarted:
                        retVal.Result = true;
                        retVal.CurrentStatus = Strings.CalculatingRemainingTime;
                        retVal.TimeLeft = Strings.CalculatingRemainingTime;
                        break;

                    case WorkState.CalculatingTime:
                        retVal.Result = true;
                        retVal.CurrentStatus = Strings.CalculatingRemainingTime + e?.Itemcount;
                        retVal.TimeLeft = Strings.CalculatingRemainingTime;
                        break;

                    case WorkState.CalculatingTimeFinished:
                        retVal.Result = true;
                        break;

                    case WorkState.TaskFinished:
                        // Severity of the finished task - no errors is a green success, a closed
                        // "Access denied" dialog keeps the object in the error log and counts the task
                        // as failed. An abort wins over the error count.
                        SetTaskFinished(retVal, wp.Task?.Name, wp.ErrorCountWhenFinished,
                            MessageChannel.StopProcessingRequested);

                        break;

                    case WorkState.ObjectsAreMissing:
                        if (_report is not null)
                        {
                            _report.Status = StatusAfterFailure(_report.Status);
                            retVal.DataGridLogMessage = Strings.SelectedObjectsMissing;
                            retVal.Result = false;
                            _report.InsertNewReportTaskObject(Strings.SelectedObjectsMissing,
                                string.Empty, false);
                        }

                        break;
                }
            }
        }
        catch
        {
            throw;
        }
        finally
        {
            // Check if work has completed
            if (userState is WorkProgress { ProgressState: WorkState.TaskFinished })
            {
                InvokeEngineProgressMessage(retVal);
            }
            else
            {
                if (!retVal.Result)
                {
                    // The engine's parallel workers report concurrently.
                    Interlocked.Increment(ref _errorCount);
                }

                InvokeEngineProgressMessage(retVal);
            }
        }
    }

    private void Cancel(bool immediateStopAllTasks)
    {
        MessageChannel.ImmediateStopRequested = immediateStopAllTasks;
        MessageChannel.StopProcessingRequested = true;
        if (_cancellationTokenSource is not null)
        {
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            _cancellationTokenSource.Cancel();
            return;
        }

        SendEngineCanceled();
    }

    public static void CancelOperation(bool immediateStopAllTasks)
    {
        Instance.Cancel(immediateStopAllTasks);
    }

    private void OnWorkCompleted(bool cancelled)
    {
        if (!ReferenceEquals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
        {
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
        }

        if (cancelled || MessageChannel.StopProcessingRequested)
        {
            SendEngineCanceled();
        }
        else
        {
            SendEngineFinishedSuccessfully();
        }

        _eraseLog?.WriteFooter(_report);
        _eraseLog?.Dispose();
        _eraseLog = null;
    }

    private void SendEngineFinishedSuccessfully()
    {
        var retVal = new EngineProgressEventArgs.EngineProgress();
        AllTasksFinished = true;
        if (_report is not null)
        {
            _report.EndTime = DateTime.Now.ToString();
        }

        // close the erasure record before the last event reaches the application
        CompleteErasureRecord(ErasureRecordMapper.MapStatus(_report?.Status ?? XmlReportStatus.Success));
        if (_report?.Status is not null)
        {
            retVal.CurrentStatus = Strings.AllTasksCompleted + " (" + XmlReport.ReportStatusTranslations[_report.Status] + ")";
        }

        // Report progress for the last time
        var itemcount = 0;
        long totalDeletedSize = 0;

        // Render any task subtrees still held as raw fragments so the
        // summary below works on materialized objects.
        _report?.MaterializeReportObjects();

        if (_report?.XmlReportTask is not null)
        {
            foreach (var reportTask in _report.XmlReportTask)
            {
                if (reportTask.XmlReportDeletedObject is not null)
                {
                    itemcount += reportTask.XmlReportDeletedObject.Length;
                    foreach (var deletedObject in reportTask.XmlReportDeletedObject)
                    {
                        if (!string.IsNullOrEmpty(deletedObject.ObjectSize))
                        {
                            totalDeletedSize += Helper.ConvertToBytes(deletedObject.ObjectSize);
                        }
                    }
                }
            }
        }

        retVal.ItemCount = itemcount.ToString();
        retVal.Pass = _report?.DeleteMethod;
        retVal.DataAmount = Helper.GetReadableFileSize(totalDeletedSize);

        retVal.ProgressInPercent = 0;

        SaveReport(retVal);

        retVal.DataGridLogMessage = Strings.AllTasksCompleted;
        retVal.Result = true;
        retVal.TaskExecutionFinished = true;

        // the complete erase log - without write permission or free space there is no log, but printed last the footer of a truncated log
        retVal.SavedEraseLogPath = _eraseLog?.PrimaryPath ?? string.Empty;
        retVal.EraseLogError = _eraseLog?.FailureMessage
            ?? (_eraseLogError is not null
                ? string.Format(Strings.CompleteLogNotCreated, _eraseLogError)
                : null);

        // the erasure record travels with the final event - its result is complete at this point
        SetErasureRecordResult(retVal);

        InvokeEngineProgressMessage(retVal);
        SendEngineFinished(retVal);
    }

    private static void SaveReport(EngineProgressEventArgs.EngineProgress retVal)
    {
        // autosave to the chosen folder (Fortress mode file output): no dialog, the XML report end to end
        if (!_autoSaveReportAfterExecution)
        {
            return;
        }

        retVal.DataGridLogMessage = Strings.ReportWasAutomaticallySaved;
        retVal.TaskExecutionFinished = true;
        retVal.Result = true;

        try
        {
            retVal.SavedReportPath = SaveReport(string.Empty);
            if (string.IsNullOrEmpty(retVal.SavedReportPath))
            {
                throw new IOException(Strings.ReportCannotWriteToGivenPath);
            }
        }
        catch (Exception ex)
        {
            retVal.Result = false;
            retVal.DataGridLogMessage = Strings.ReportCannotWriteToGivenPath;
            retVal.TaskExecutionFinished = true;
            Helper.LogException(ex);
        }

        InvokeEngineProgressMessage(retVal);
    }

    private void SendEngineCanceled()
    {
        var retVal = new EngineProgressEventArgs.EngineProgress();
        AllTasksFinished = true;
        if (_report is not null)
        {
            _report.EndTime = DateTime.Now.ToString();
        }

        retVal.CurrentStatus = Strings.CancelledByUser;
        if (_report is not null)
        {
            _report.Status = XmlReportStatus.Aborted;
        }

        // an aborted erasure is a document too - it stays readable
        CompleteErasureRecord(RecordStatus.Aborted);

        retVal.ProgressInPercent = 0;
        SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);

        SaveReport(retVal);

        retVal.DataGridLogMessage = Strings.CancelledByUser;
        retVal.TaskExecutionFinished = true;
        retVal.Result = true;

        // the log stays readable after an abort as well
        retVal.SavedEraseLogPath = _eraseLog?.PrimaryPath ?? string.Empty;
        retVal.EraseLogError = _eraseLog?.FailureMessage
            ?? (_eraseLogError is not null
                ? string.Format(Strings.CompleteLogNotCreated, _eraseLogError)
                : null);

        // The local erasure record of the terminated erasure stays readable too
        SetErasureRecordResult(retVal);

        InvokeEngineProgressMessage(retVal);
        SendEngineFinished(retVal);
    }

    public static string SaveReport(string path)
    {
        if (_report is null)
        {
            return string.Empty;
        }

        try
        {
            // an empty path falls back to the folder that was given to the start
            if (string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(_saveReportFolder))
            {
                path = XmlReport.CreateFullReportNameWithPath(_saveReportFolder);
            }

            if (SharedConfig.IsFortressMode && string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            var savedPath = XmlReport.ToFileSystem(_report, path);

            // write the same record as XML as well as JSON, next to the report
            if (!string.IsNullOrEmpty(savedPath))
            {
                WriteErasureRecordCopy(savedPath);
            }

            return savedPath;
        }
        catch (Exception ex)
        {
            Helper.LogException(ex);
            return string.Empty;
        }
    }

    /// <summary>
    /// The local erasure record of the last run - the SafeErase signed result set with every
    /// available proof. Readable after cancellation as well; null only if the run never got far enough.
    /// </summary>
    internal static ErasureRecordResult ErasureRecord => _recordResult;

    /// <summary>
    /// Full path of the saved copy of the erasure record - the XML as well as the JSON variant - next to the saved report.
    /// </summary>
    internal static string SavedErasureRecordPath { get; private set; }

    internal static ErasureRecordStart CreateRecordStart(IEnumerable<BaseTask> tasks, EraseMethod method, bool anonymized, string attachmentFileName)
    {
        var taskList = tasks.ToList();
        return new ErasureRecordStart
        {
            SelectedMethod = method,
            JobType = ErasureRecordContext.GetJobType(taskList),
            Anonymized = anonymized,
            Operator = ReadOperatorDetails(),
            // classification for the SafeErase Guard app - manual override can follow later
            Classification = ErasureRecordContext.GetClassification(taskList),
            AttachmentFileName = attachmentFileName,
            // the serial number of the disk - the disk name is reachable over every comparable covenant
            Disks = [.. taskList.OfType<DiskEraseTask>()
                .SelectMany(task => task.PredefinedAndUserEraseTargets.OfType<DiskTarget>())
                .Where(disk => !string.IsNullOrWhiteSpace(disk.AssetTag) || disk.Disposition.HasValue)
                .Select(disk => new RecordDiskDetails(disk.DiskId, disk.SerialNumber, disk.AssetTag, disk.Disposition))],
        };
    }

    /// <summary>
    /// Remembers a target that was skipped because it is in use - it is listed in the record explicitly.
    /// </summary>
    internal static void ReportSkippedTarget(EraseTargets.EraseTarget target)
    {
        var skipped = target switch
        {
            DiskTarget disk => new RecordSkippedTarget(disk.DiskId, -1, disk.SerialNumber, -1),
            PartitionTarget partition => new RecordSkippedTarget(partition.DiskId, partition.RegionId, partition.SerialNumber, partition.StartCluster),
            _ => null,
        };

        if (skipped == null)
        {
            return;
        }

        lock (_skippedTargets)
        {
            _skippedTargets.Add(skipped);
        }
    }

    /// <summary>
    /// Closes the erasure record - idempotent: a run that is closed again (summary and exception path) writes exactly one document.
    /// </summary>
    private static void CompleteErasureRecord(RecordStatus status)
    {
        if (!_recordId.HasValue)
        {
            return;
        }

        var id = _recordId.Value;
        _recordId = null;

        List<RecordSkippedTarget> skipped;
        lock (_skippedTargets)
        {
            skipped = [.. _skippedTargets];
        }

        _recordResult = ServiceInterface.CompleteErasureRecord(id, new ErasureRecordEnd
        {
            Status = status,
            Skipped = skipped,
            AttachmentFileName = _eraseLogFileName,
        });

        if (_recordResult == null)
        {
            _recordError = Strings.ErasureRecordNotCreated;
            return;
        }

        // the store of this computer must stay readable as well - a copy that cannot be opened back in is reported
        if (_recordResult.StoreError != null)
        {
            Log?.Warning($"Erasure record {id} is not in the store of this computer: {_recordResult.StoreError}");
        }
    }

    /// <summary>
    /// Writes the same erasure record as XML next to the saved report - success and abort alike.
    /// </summary>
    internal static string WriteErasureRecordCopy(string xmlReportPath)
    {
        var result = _recordResult;
        if (result is null)
        {
            return null;
        }

        try
        {
            SavedErasureRecordPath = result.WriteCopyNextTo(xmlReportPath);
            return SavedErasureRecordPath;
        }
        catch (Exception ex)
        {
            Helper.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// Sets the end state of a finished task. An error count must never turn into a green success,
    /// and an abort wins over the error count.
    /// </summary>
    internal static void SetTaskFinished(EngineProgressEventArgs.EngineProgress retVal, string taskName,
        int errorCount, bool stopRequested)
    {
        if (stopRequested)
        {
            retVal.Result = false;
            retVal.CurrentStatus = Strings.TasksWereAborted;
        }
        else if (errorCount > 0)
        {
            retVal.Result = false;
            retVal.IsErrorSummary = true;
            retVal.CurrentStatus = string.Format(Strings.TaskFinishedWithErrors, taskName, errorCount);
        }
        else
        {
            retVal.Result = true;
            retVal.CurrentStatus = string.Format(Strings.TaskFinishedSuccessfully, taskName);
        }

        retVal.CurrentStatusParallelProcessing = retVal.CurrentStatus;
        retVal.DataGridLogMessage = retVal.CurrentStatus;
        retVal.TaskExecutionFinished = true;
    }

    private static void SetErasureRecordResult(EngineProgressEventArgs.EngineProgress retVal)
    {
        if (_onlyAnalyze)
        {
            return;
        }

        SetErasureRecordResult(retVal, SavedErasureRecordPath ?? _recordResult?.StorePath, _recordError,
            _recordResult is not null, _recordResult?.SigningError, _recordResult?.TimestampError);
    }

    /// <summary>
    /// Mirrors the evidence outcome into the completion event: the UI needs the
    /// local store path, an error note that rides with the run state, and a note for a
    /// record that never got signed - a record without its Ed25519 signature must be
    /// visible as such, the green "saved" text is only for evidence that really exists.
    /// </summary>
    internal static void SetErasureRecordResult(EngineProgressEventArgs.EngineProgress retVal,
        string path, string recordError, bool hasRecord, string signingError, string timestampError)
    {
        if (path is not null)
        {
            retVal.SavedErasureRecordPath = path;
        }
        else if (recordError is not null)
        {
            retVal.ErasureRecordError = recordError;
        }
        else if (hasRecord)
        {
            retVal.ErasureRecordNote = Strings.ErasureRecordNotSaved;
        }

        if (signingError is not null)
        {
            retVal.ErasureRecordError = string.Join(" ",
                new[] { retVal.ErasureRecordError, string.Format(Strings.ErasureRecordSigningProblem, signingError) }
                    .Where(text => !string.IsNullOrEmpty(text)));
        }

        // A pending RFC 3161 timestamp: the signature is valid, only the
        // evidence is incomplete until a trusted source signed the signature.
        if (timestampError is not null)
        {
            retVal.ErasureRecordError = string.Join(" ",
                new[] { retVal.ErasureRecordError, string.Format(Strings.ErasureRecordTimestampPending, timestampError) }
                    .Where(text => !string.IsNullOrEmpty(text)));
        }
    }

    private static ReportOperatorDetails ReadOperatorDetails()
    {
        try
        {
            return ReportOperatorDetails.Current();
        }
        catch (Exception ex)
        {
            // A missing machine identity or profile must not keep the erasure record from being created - the context is optional.
            Helper.LogException(ex);
            return null;
        }
    }

    public class EngineProgressEventArgs : EventArgs
    {
        public EngineProgressEventArgs(EngineProgress progress)
        {
            Progress = progress;
        }

        public EngineProgress Progress { get; set; }

        public class EngineProgress
        {
            public EngineProgress()
            {
                CurrentObject = string.Empty;
                CurrentStatus = string.Empty;
                CurrentTaskName = string.Empty;
                DataAmount = string.Empty;
                DataGridLogMessage = string.Empty;
                DataGridStatusMessage = string.Empty;
                ItemCount = string.Empty;
                Pass = string.Empty;
                TimeLeft = string.Empty;
                TaskCount = 1;
                SavedReportPath = string.Empty;
                SavedEraseLogPath = string.Empty;
                DiskId = Constants.DISKID_NOT_DEFINED;
                DataGridNextRowIsNewRow = true;
                Result = true;
                CurrentStatusParallelProcessing = string.Empty;
            }

            public string CurrentObject { get; set; }

            public string CurrentStatus { get; set; }

            public string CurrentStatusParallelProcessing { get; set; }

            public string CurrentTaskName { get; set; }

            public string DataAmount { get; set; }

            public bool DataGridNextRowIsNewRow { get; set; }

            public string DataGridLogMessage { get; set; }

            public string DataGridStatusMessage { get; set; }

            public int ErrorCount { get; set; }

            public int TaskCount { get; set; }

            public string ItemCount { get; set; }

            public string Pass { get; set; }

            public int ProgressInPercent { get; set; }

            public bool Result { get; set; }

            public bool IsWarning { get; set; }

            public bool IsErrorSummary { get; set; }

            public bool CountsAsFailedItem => !Result && !IsErrorSummary;

            public BaseTask Task { get; set; }

            public bool TaskExecutionFinished { get; set; }

            public string TimeLeft { get; set; }

            public string SavedReportPath { get; set; }

            public string SavedEraseLogPath { get; set; }

            public string EraseLogError { get; set; }

            public string SavedErasureRecordPath { get; set; }

            public string ErasureRecordError { get; set; }

            public string ErasureRecordNote { get; set; }

            public int DiskId { get; set; }

            public uint ErrorCode { get; set; }
        }
    }
}
