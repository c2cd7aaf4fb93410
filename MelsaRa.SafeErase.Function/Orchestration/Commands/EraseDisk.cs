#region Header
// <summary>
//  This command uses the SafeErase library to wipe the target of the type DiskTarget or PartitionTarget 
// </summary>
#endregion
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration.Commands;
using MelsaRa.SafeErase.Function.Orchestration.Threading;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;
using static MelsaRa.SafeErase.Function.Platform.NativeMethods;

#pragma warning disable 1591

namespace MelsaRa.SafeErase.Function.Orchestration.Commands;

public class EraseDisk : IWorkerItem
{
    internal static event EventHandler<ExecutionEventArgs> DiskEraseChangedState;
    internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

    //field to remember the decision if the operation should be continued or not
    private static bool rememberDecision;

    private readonly CancellationToken _cancellationToken;

    private readonly bool _analyseOnly;

    private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;

    private static List<EraseTarget> _taskTargets;

    private static EraseMethod _selectedMethod;

    private readonly EraseMethod _eraseMethod;

    private readonly IEnumerable<EraseTarget> _objectsToDelete;

    private static List<int> _stopProcessingSentToDisk;

    // Targets that already ended (erased, or failed and reported).
    private static readonly ConcurrentDictionary<(int DiskId, int RegionId), bool> _finishedTargets = new();

    private EraseDisk(IEnumerable<EraseTarget> objectToDelete, EraseMethod eraseMethod, bool analyseOnly, CancellationToken cancellationToken = default)
    {
        _objectsToDelete = objectToDelete;
        _eraseMethod = eraseMethod;
        _analyseOnly = analyseOnly;
        _cancellationToken = cancellationToken;

        // Callback for user prompt (lock/unlock desicions). Done here because we need these callbacks only for erasing
        ServiceInterface._userPrompt = DiskErasePromptCallback;
        // Call Eraise  Done here so if other commands only destroy links we don´t need this callback. 
        ServiceInterface._eraseDiskCallback = DiskEraseCallBack;
    }


    public void Start()
    {
        DeleteObject(_objectsToDelete, _eraseMethod, _analyseOnly, _cancellationToken);
    }

    /// <summary>
    /// Resolves the erase target backing a disk's progress callback, by disk and region.
    /// </summary>
    private static EraseTarget GetXmlFileSystemObjectByDiskIdAndRegionId(int diskId, int regionId)
    {
        if (_taskTargets != null)
        {
            foreach (EraseTarget item in _taskTargets)
            {
                if (item is DiskTarget { DiskId: var diskIdOfTarget } && diskIdOfTarget == diskId
                    || item is PartitionTarget { DiskId: var diskIdOfPartition } && diskIdOfPartition == diskId)
                {
                    // test if disk or partition
                    if (item is PartitionTarget partitionTarget)
                    {
                        if (partitionTarget.RegionId == regionId)
                        {
                            return item;
                        }

                        if (partitionTarget.RegionId == -1)
                        {
                            return item; // Fixed erase on this disk gives a -1 on AnalyzeVolume (it will always be sent as region 0)
                        }
                    }
                    else if (item is DiskTarget)
                    {
                        return item;
                    }
                }
            }
        }

        return null;
    }


    private static void DeleteObject(IEnumerable<EraseTarget> objectsToDelete, EraseMethod methode, bool analyzeOnly, CancellationToken cancellationToken = default)
    {
        foreach (var item in objectsToDelete)
        {
            // Solid State Erase Override: the method that is actually applied to this target
            var targetMethod = SolidEraseOverride.GetEffectiveMethod(item, methode, SharedConfig.UserSettings.SolidErase);

            // Extract parameters for enhanced persistence before wiping
            var identity = EraseTargetIdentity.From(item);

            var ok = true;
            var (identifierDiskId, identifierRegionId) = item is PartitionTarget enhancedPartition
                ? (enhancedPartition.DiskId, enhancedPartition.RegionId)
                : item is DiskTarget enhancedDisk
                    ? (enhancedDisk.DiskId, 0)
                    : (0, 0);

            try
            {
                // is it a disk our a partition ?           
                if (item is DiskTarget disk)
                {
                    // Format the full disk afterwards only for a regular selection,
                    // not in fortress mode or in the blue build.
                    var formatAfterErase = disk.FormatAfterErase && !SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon;
                    ok = ServiceInterface.EraseDisk(disk.DiskId, (int)targetMethod, analyzeOnly, cancellationToken, identity, formatAfterErase);
                }
                else if (item is PartitionTarget partitionTarget)
                {
                    // Partition Eraser
                    ok = ServiceInterface.EraseRegion(partitionTarget.DiskId, partitionTarget.RegionId, (int)targetMethod, analyzeOnly, cancellationToken, identity);
                }
                else
                {
                    // neither a disk nor a partition: nothing to erase here
                    continue;
                }
            }
            catch (Exception ex)
            {
                // Original Exception
                Helper.LogException(ex);


                // Determine identifier for fallback report
                var fallbackDiskId = item is PartitionTarget part ? part.DiskId : 0;
                var fallbackRegionId = item is PartitionTarget part2 ? part2.RegionId : 0;

                if (item is DiskTarget d)
                {
                    fallbackDiskId = d.DiskId;
                }

                identifierDiskId = fallbackDiskId;
                identifierRegionId = fallbackRegionId;

                // reset the status because the erase task was not initiated successfully and we need to manually inform the ui about the error:
                ok = false;
            }

            // Stop / cancel path. Checked after the try/catch so a service exception
            // can't mask the stop; that exception only clears `ok`.
            var cancelled = cancellationToken.IsCancellationRequested || MessageChannel.StopProcessingRequested;
            if (MustReportRequestFailure(ok, _finishedTargets.ContainsKey((identifierDiskId, identifierRegionId)), cancelled))
            {
                // fix problem, because of unregistered callbacks we have to manually initiate the done message
                DiskEraseCallBack(new DiskEraseCallbackData
                                  {
                                      DiskId = identifierDiskId,
                                      RegionId = identifierRegionId,
                                      IsErrorOccurred = true,
                                      Win32Error = ErrorRequestFailed
                                  });
            }
        }
    }

    /// <summary>
    /// Whether a failed erase request must be reported to the UI by the wrapper
    /// itself: only when the request failed, the target's own callback has not
    /// reported it already and no stop is pending.
    /// </summary>
    internal static bool MustReportRequestFailure(bool succeeded, bool targetFinished, bool stopped)
    {
        return
            // nothing to report when the request succeeded
            !succeeded

            // the target's own callback reported it already
            && !targetFinished

            // a stop is what failed the request
            && !stopped;
    }

    /// <summary>
    /// Starts executing the worker
    /// </summary>
    /// <param name="task">The current task where the tasks are derived from</param>
    /// <param name="engineMethod">The selected method to erase the target</param>
    /// <param name="analyzeOnly">Only analyses the target. But do not destroy the target</param>
    /// <param name="cancellationToken"><see cref="CancellationToken"/> to stop a running process</param>
    internal static void StartProcessing(BaseTask task, EraseMethod engineMethod, bool analyzeOnly, CancellationToken cancellationToken = default)
    {
        _taskTargets = task.PredefinedAndUserEraseTargets.ToList();
        _selectedMethod = engineMethod;

        // important due to multi threading par of .net
        Thread.CurrentThread.CurrentUICulture = CurrentCulture;

        // reset the global variable
        _stopProcessingSentToDisk = new();


        _finishedTargets.Clear();

        // analyse run: nothing is erased, so the running-system protection must not
        // run either
        List<EraseTarget> runningSystemTargets = analyzeOnly ? new() : ManagedMethods.GetPartsOfRunningSystem(_taskTargets);

        var erasableTargets = new Collection<EraseTarget>();

        // Split the objects to delete into two groups. The erasable ones still need to be processed
        foreach (var item in _taskTargets)
        {
            if (runningSystemTargets.Contains(item))
            {
                // Don´t delete target part of the running system ! Inform UI about it
                ReportPartOfRunningSystem(item);
            }
            else
            {
                erasableTargets.Add(item);
            }
        }

        // group objects by disk id. Combine partitions and disk targets in one block, to avoid multiple handles to the same harddisk
        var groupedByDisk = Controller.GroupEraseTargetsByDisk(erasableTargets);


        // All eraseDisk commands need to be executed in parallel
        var alleEraseDiskWorkerItems = new List<IWorkerItem>();
        foreach (var kvp in groupedByDisk)
        {
            alleEraseDiskWorkerItems.Add(new EraseDisk(kvp.Value, engineMethod, analyzeOnly, cancellationToken));
        }

        // Erase with the maximum disks possible in parallel.
        WorkerManager.StartExecution(Constants.GetMaxActionPossibleOneTime(), alleEraseDiskWorkerItems, cancellationToken);
    }

    private static void ReportPartOfRunningSystem(EraseTarget target)
    {
        var (diskId, serialNumber, displayName) = target switch
        {
            DiskTarget dt =>
            (
                dt.DiskId,
                dt.SerialNumber,
                $"{dt.DisplayName} (Disk {dt.DiskId})"
            ),

            PartitionTarget pt =>
            (
                pt.DiskId,
                pt.SerialNumber,
                pt.DisplayName
            ),

            _ =>
            (
                0,
                null,
                target.DisplayName
            ),
        };

        ServiceInterface.WriteToLog($"Not erased, part of the running Windows: {displayName}");

        var doneArgs = new ExecutionEventArgs(DiskEraseTask.Instance)
                       {
                           Result = false,
                           ExecutionFinished = true,
                           ObjectName = displayName,
                           NameOfFileSystemObject = Strings.Sectors,
                           DiskId = diskId,
                           ErrorCode = ErrorPartOfRunningSystem,
                           ErrMsg = Strings.Drives_SystemHint,
                           DatagridViewLogRowMessage = Strings.Drives_SystemHint
                       };
        InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs($"{displayName} ({serialNumber})", 0L, Strings.Drives_SystemHint, diskId) { IsTargetEntry = true });

        DiskEraseChangedState?.Invoke(null, doneArgs);

        // the target is finished either way, skipped by the controller's bookkeeping too
        Controller.ReportSkippedTarget(target);
    }

    /// <summary>
    /// Callback to prompt user during dismount
    /// </summary>
    /// <param name="args">a structure including the promptReason</param>
    /// <returns>The answer how to continue during the dismount Prompt</returns>
    private static ESafeErasePromptAnswer DiskErasePromptCallback(PROMPT_CALLBACK args)
    {
        rememberDecision = false;
        if (args.iPromptReason == ESafeErasePrompt.sepForceDismount)
        {
            //  message query - yes, no, retry; ignore button = cancel / abort

            if (MessageChannel.QuestionEventListenersExist)
            {
                // Have a look target from GUI or in Report
                var target = GetXmlFileSystemObjectByDiskIdAndRegionId(args.iDiskId, args.iRegionId);
                var messageText = string.Format(Strings.DismountVolumeText, target?.DisplayName);

                var questionEventArgs = new MessageChannel.QuestionEventArgs();
                questionEventArgs.QuestionParameters.Caption = Strings.UnlockDrive;
                questionEventArgs.QuestionParameters.MessageText = messageText;
                questionEventArgs.QuestionParameters.ButtonRightText = Strings.Unlock;
                questionEventArgs.QuestionParameters.ButtonRightResult = Strings.Yes;
                questionEventArgs.QuestionParameters.ButtonRightResultChar = Strings.UnlockAbbreviation[0];
                questionEventArgs.QuestionParameters.ButtonMiddleText = Strings.Retry;
                questionEventArgs.QuestionParameters.ButtonMiddleResult = Strings.Retry;
                questionEventArgs.QuestionParameters.ButtonMiddleResultChar = Strings.RetryAbbreviation[0];
                questionEventArgs.QuestionParameters.ButtonLeftText = Strings.Ignore;
                questionEventArgs.QuestionParameters.ButtonLeftResult = Strings.Ignore;
                questionEventArgs.QuestionParameters.ButtonLeftResultChar = Strings.IgnoreAbbreviation[0];
                questionEventArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Question;
                questionEventArgs.QuestionParameters.DefaultDialogResult = Strings.Yes;
                questionEventArgs.QuestionParameters.ShowRememberchk = true;

                if (SharedConfig.UserSettings.CbLockVolume == "AlwaysAsk")
                {
                    MessageChannel.SendQuestionEvent(questionEventArgs, true);
                    if (rememberDecision)
                    {
                        // remember the decision for the user
                        if (MessageChannel.PressedButtonResult == Strings.Yes)
                        {
                            // proceed with the lock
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

                        // default ist abort.  
                        return ESafeErasePromptAnswer.sepaIgnore;
                    }

                    // else  - dont remember the decision for the user
                    if (MessageChannel.PressedButtonResult == Strings.Yes)
                    {
                        // proceed with the lock 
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
                    // default ist abort.  
                    return ESafeErasePromptAnswer.sepaIgnore;
                }

                if (SharedConfig.UserSettings.CbLockVolume == "AlwaysUnlock")
                {
                    return ESafeErasePromptAnswer.sepaContinue;
                }

                if (SharedConfig.UserSettings.CbLockVolume == "AlwaysIgnore")
                {
                    return ESafeErasePromptAnswer.sepaIgnore;
                }

                return ESafeErasePromptAnswer.sepaRetry;
            }

            // default ist abort.  
            return ESafeErasePromptAnswer.sepaIgnore;
        }

        // unknown prompt reason
        return ESafeErasePromptAnswer.sepaUnknown;
    }

    /// <summary>
    /// Set flag if the decistion if we should continue or not should be remembered or not.
    /// </summary>
    /// <param name="remember">True, we remember the decision for the user, and he should be not prompted for this type of action</param>
    public static void SetCbLockVolume(bool remember)
    {
        rememberDecision = remember;
    }

    /// <summary>
    /// Callback to notify progress.
    /// </summary>
    /// <param name="args">DiskEraseData that contains information about the eraser operation</param>
    /// <returns>false if erasing should be interrupted</returns>
    private static bool DiskEraseCallBack(DiskEraseCallbackData args)
    {
        // Is called in a different thread we need to reestablish the language it seems
        if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
        {
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
        }

        if (MessageChannel.StopProcessingRequested)
        {
            // request to stop as soon as we can
            if (MessageChannel.ImmediateStopRequested)
            {
                return false;
            }

            // variant for friendly stop: the stop is sent to each disk once
            if (_stopProcessingSentToDisk?.Contains(args.DiskId) != true)
            {
                _stopProcessingSentToDisk?.Add(args.DiskId);// remember the disk and send the stop
                return false;
            }
        }

        if (args.IsErrorOccurred || args.Done)
        {
            _finishedTargets[(args.DiskId, args.RegionId)] = true;
        }

        var xmlObject = GetXmlFileSystemObjectByDiskIdAndRegionId(args.DiskId, args.RegionId);
        var localObjectName = string.Empty;

        if (xmlObject is DiskTarget)
        {
            localObjectName = $" (Disk {((DiskTarget)xmlObject).DiskId})";
        }

        var doneArgs = new ExecutionEventArgs(DiskEraseTask.Instance)
                       {
                           Result = !args.IsErrorOccurred, ProgressInPercent = args.Progress, NameOfFileSystemObject = Strings.Sectors,
                           ObjectName = xmlObject?.DisplayName + localObjectName,
                           TotalBytesToDo = args.TotalBytesAnalyze,
                           DiskId = args.DiskId,
                           Itemcount = string.Format(Strings.NOfM, $"{args.SectorCurrent:#,##0}",
                                                         $"{args.SectorTotal:#,##0}"), 
                           RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.TimeRemaining))
                       };
        if (args.PassCurrent == 0 && args.PassTotal == 0) // Is not set for WriteFreeSpace
        {
            doneArgs.Pass = string.Empty; 
        }
        else
        {
            doneArgs.Pass = string.Format(Strings.NOfM, args.PassCurrent, args.PassTotal); 
        }

        if (args.IsErrorOccurred)
        {
            if (args is { Win32Error: 0, SafeEraseError: 0 })
            {
                doneArgs.Result = true; // cancelled by the user, no error to report. The partitions sometimes send an empty message. 
            }

            doneArgs.ExecutionFinished = true;
            doneArgs.ErrorCode = args.Win32Error != 0 ? args.Win32Error : args.SafeEraseError; // trust the right one will be sent
            doneArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.Win32Error);
            doneArgs.DatagridViewLogRowMessage = AnnotateSolidEraseOverride(doneArgs.ErrMsg, xmlObject); 

            var serialNumber = xmlObject switch
            {
                DiskTarget dt => dt.SerialNumber,
                PartitionTarget p => p.SerialNumber,
                _ => null
            };

            var missingArg = new InsertItemsIntoReportEventArgs($"{doneArgs.ObjectName} ({serialNumber})", 0L,
                                                                AnnotateSolidEraseOverride(doneArgs.ErrMsg, xmlObject), args.DiskId) { IsTargetEntry = true };
            InsertItemsIntoReport?.Invoke(null, missingArg);
            DiskEraseChangedState?.Invoke(null, doneArgs);
            return true;
        }
        // 1. disk finish items report fill
        var itemIsDisk = xmlObject is DiskTarget;

        if (args.Done)
        {
            doneArgs.Status = itemIsDisk ? Strings.DiskErased : Strings.RegionErased;
            doneArgs.Status = string.Format(doneArgs.Status, doneArgs.ObjectName);
            doneArgs.DatagridViewLogRowMessage = AnnotateSolidEraseOverride(doneArgs.Status, xmlObject); 
            doneArgs.Status = $"{doneArgs.ObjectName} ({xmlObject?.ReadableSizeString})";
            doneArgs.ExecutionFinished = true;
            doneArgs.ProgressInPercent = 100;
            doneArgs.RemainingTime = string.Empty;
            var reportMessage = doneArgs.ErrMsg;
            if (string.IsNullOrEmpty(reportMessage))
            {
                reportMessage = Strings.SecurelyDeleted;
            }

            var targetSerialNumber = xmlObject switch
            {
                DiskTarget dt => dt.SerialNumber,
                PartitionTarget p => p.SerialNumber,
                _ => null
            };
            var reportObjectNameWithSerialNumber = doneArgs.Status + $" ({targetSerialNumber})";
            var doneArg = new InsertItemsIntoReportEventArgs(reportObjectNameWithSerialNumber, 0L,
                AnnotateSolidEraseOverride(reportMessage, xmlObject), args.DiskId)
            {
                IsTargetEntry = true
            };

            InsertItemsIntoReport?.Invoke(null, doneArg);

            if (itemIsDisk)
            {
                ReportFormat(args.Format, reportObjectNameWithSerialNumber, args.DiskId, doneArgs);
            }
        }

        DiskEraseChangedState?.Invoke(null, doneArgs);
        return true;
    }

    /// <summary>
    /// Logs and shows the outcome of the full-disk format the engine ran after the
    /// erase. Application-level logging first, then the report item and the log row.
    /// </summary>
    private static void ReportFormat(DiskFormatResult format, string reportObjectName, int diskId,
                                     ExecutionEventArgs doneArgs)
    {
        var text = format?.ToReportText() ?? string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        ServiceInterface.WriteToLog($"Disk {diskId}: {text}");
        InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(reportObjectName, 0L, text, diskId));
        doneArgs.DatagridViewLogRowMessage = string.IsNullOrEmpty(doneArgs.DatagridViewLogRowMessage)
            ? text
            : doneArgs.DatagridViewLogRowMessage + " - " + text;
        doneArgs.IsWarning = format.Outcome == DiskFormatOutcome.Failed;
    }

    /// <summary>Solid State Erase Override: annotates a result message so the report
    /// and the log say what was actually done.</summary>
    private static string AnnotateSolidEraseOverride(string message, EraseTarget target)
    {
        return SolidEraseOverride.Annotate(message, target, _selectedMethod, SharedConfig.UserSettings.SolidErase);
    }
}

/// <summary>
/// Wording for the report and the log by the outcome of an erased item.
/// </summary>
internal static class EraseOutcomeTexts
{
    public static string ReportResult(EraseOutcome outcome)
    {
        return outcome switch
        {
            EraseOutcome.DeletedCloudOnly => Strings.DeletedCloudOnly,
            EraseOutcome.LinkRemoved => Strings.LinkRemoved,
            EraseOutcome.HardLinkNameRemoved => Strings.HardLinkNameRemoved,
            EraseOutcome.LinkFollowed => Strings.LinkFollowed,
            EraseOutcome.OverwrittenLocationNotGuaranteed => Strings.OverwrittenLocationNotGuaranteed,
            _ => Strings.SecurelyDeleted
        };
    }

    public static string LogLine(EraseOutcome outcome, string objectName)
    {
        var template = outcome switch
        {
            EraseOutcome.DeletedCloudOnly => Strings.DeletedObjectCloudOnly,
            EraseOutcome.LinkRemoved => Strings.DeletedObjectLinkRemoved,
            EraseOutcome.HardLinkNameRemoved => Strings.DeletedObjectHardLinkNameRemoved,
            EraseOutcome.LinkFollowed => Strings.DeletedObjectLinkFollowed,
            EraseOutcome.OverwrittenLocationNotGuaranteed => Strings.DeletedObjectLocationNotGuaranteed,
            _ => Strings.DeletedObject
        };

        return string.Format(template, objectName);
    }

    /// <summary>The object name as reported and logged. A followed link keeps its
    /// own name, and the actual target is appended so the report shows *which*
    /// object was overwritten instead of left implied.</summary>
    public static string ObjectName(string itemName, EraseOutcome outcome, string linkTarget)
    {
        return outcome == EraseOutcome.LinkFollowed && !string.IsNullOrEmpty(linkTarget)
            ? itemName + " → " + linkTarget
            : itemName;
    }
}
