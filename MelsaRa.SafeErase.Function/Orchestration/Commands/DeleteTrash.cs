/*
 * Securely erases the current user's recycle bin and relays the erase engine's progress to
 * listeners as events. StartProcessing looks up the user's SID, registers DelFileCallback with
 * ServiceInterface and then calls ProcessTrash. While that call runs, the engine reports through
 * DelFileCallback, which turns each update into state and report events. StartProcessing and the
 * callback share static fields, which are reset at the start of every run. After ProcessTrash
 * returns, a summary failure row may be added, and the bin is emptied through the shell only when
 * MayEmptyWithShell allows it.
 */
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Platform.NativeTypes;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands
{
    /// <summary>
    /// Security-wipes every item in the recycle bin through the erase engine and, after a
    /// complete run, empties the bin through the shell.
    /// </summary>
    class DeleteTrash
    {
        /// <summary>
        /// Static state shared by StartProcessing and DelFileCallback; static fields outlive a run,
        /// so StartProcessing resets all four before each start.
        /// </summary>
        private static bool _analyseOnly;
        private static bool _stopProcessingSent;
        /// <summary>
        /// Last non-empty item name the engine sent, reused by Erase-step updates that arrive
        /// without a name.
        /// </summary>
        private static string _cachedObjectName;
        /// <summary>
        /// Set by the callback on any item error and passed to the request-failure decision after
        /// ProcessTrash returns.
        /// </summary>
        private static bool _itemErrorReported;

        /// <summary>
        /// Read once and applied as the thread UI culture, so the Strings resources resolve in the
        /// configured language.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, RecycleFlag dwFlags);

        /// <summary>
        /// Both events are static and raised with a null sender.
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> DeleteTrashChangedState;
        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        internal static void StartProcessing(EraseMethod engineMethod, bool analyzeOnly)
        {
            // Sets the UI culture before any localized Strings value is read on this thread.
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            _analyseOnly = analyzeOnly;
            _cachedObjectName = string.Empty;
            _stopProcessingSent = false;
            _itemErrorReported = false;

            string sid = ManagedMethods.GetSIDOfCurrentUser();
            ServiceInterface.WriteToLog("SID: " + sid);

            // Must be assigned before ProcessTrash, because DelFileCallback is where the engine's
            // progress and stop checks arrive during processing.
            ServiceInterface._listCallback = DelFileCallback;

            bool processTrashSucceeded = ServiceInterface.ProcessTrash(sid, (int)engineMethod, analyzeOnly);

            // Passes whether the callback already reported an item error and whether a stop was
            // requested, so the decision to add a single summary failure row rests on both.
            if (!processTrashSucceeded && FileFoldersWiping.MustReportRequestFailure(_itemErrorReported,
                    MessageChannel.StopProcessingRequested))
            {
                ReportRequestFailure();
            }

            if (!MayEmptyWithShell(processTrashSucceeded, MessageChannel.StopProcessingRequested, analyzeOnly))
            {
                ServiceInterface.WriteToLog(
                    "Processing trash was cancelled, failed or only analyzed. Recycle bin is not emptied.");
                return;
            }

            ServiceInterface.WriteToLog(
                "Successfully processed trash. Use now EmptyRecycleBin function of windows to reset desktop icon.");
            // A null root path targets the bin on all drives; the flags suppress the confirmation
            // dialog and the sound.
            SHEmptyRecycleBin(IntPtr.Zero, null, RecycleFlag.SHERB_NOCONFIRMATION | RecycleFlag.SHERB_NOSOUND);
            ServiceInterface.WriteToLog("Resetted Desktop icon of recycle bin");
        }

        /// <summary>
        /// SHEmptyRecycleBin removes every trashed item without looking at how far the erase
        /// got. It may only run once the secure wipe finished completely: a stop request or an
        /// analysis-only run leaves the bin untouched, because the remaining objects were never
        /// erased.
        /// </summary>
        internal static bool MayEmptyWithShell(bool secureEraseSucceeded, bool stopRequested, bool analyzeOnly)
        {
            return secureEraseSucceeded && !stopRequested && !analyzeOnly;
        }

        /// <summary>
        /// Adds one report row of size 0 under the task name, then a finished, failed state, for a
        /// failure that has no result per object.
        /// </summary>
        private static void ReportRequestFailure()
        {
            DeleteRecyclerTask task = DeleteRecyclerTask.Instance;
            ServiceInterface.WriteToLog("Erasing the recycle bin failed without a result per object");

            InsertItemsIntoReport?.Invoke(null,
                new InsertItemsIntoReportEventArgs(task.Name, 0L, Strings.EraseRequestFailed));
            DeleteTrashChangedState?.Invoke(null, new ExecutionEventArgs(task)
            {
                Result = false,
                ExecutionFinished = true,
                ObjectName = task.Name,
                ErrMsg = Strings.EraseRequestFailed,
                DatagridViewLogRowMessage = task.Name + " " + Strings.EraseRequestFailed
            });
        }

        /// <summary>
        /// Returns false to tell the engine to stop and true to continue. Checks run in order, and
        /// the first matching case raises its events and returns.
        /// </summary>
        private static bool DelFileCallback(ListEraseCallbackData data)
        {
            // The callback may run on a thread whose UI culture differs, so the culture is set
            // again before building localized text.
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            // An immediate stop returns false on every call. A normal stop returns false only
            // once, recorded in _stopProcessingSent; later calls fall through and keep reporting.
            if (MessageChannel.StopProcessingRequested)
            {
                if (MessageChannel.ImmediateStopRequested) return false;
                if (!MessageChannel.ImmediateStopRequested && !_stopProcessingSent)
                {
                    _stopProcessingSent = true;
                    return false;
                }
            }

            // A cancel-only poll needs no progress update, so it continues once the stop checks
            // have passed.
            if (data.CheckForCancelOnly) return true;

            // EnumStart and EnumComplete are tested separately, so one update can raise both
            // status events. Processing then falls through to the regular update below.
            if (data.IsStepChange)
            {
                if (data.ProcessStep.HasFlag(ListEraseProcessingStep.EnumStart))
                {
                    ExecutionEventArgs eventArgs = new(DeleteRecyclerTask.Instance)
                    {
                        Status = Strings.CalculatingRemainingTime,
                        Result = true
                    };
                    DeleteTrashChangedState?.Invoke(null, eventArgs);
                }
                if (data.ProcessStep.HasFlag(ListEraseProcessingStep.EnumComplete))
                {
                    ExecutionEventArgs eventArgs = new(DeleteRecyclerTask.Instance)
                    {
                        Status = Strings.DeletingObjects,
                        Result = true
                    };
                    DeleteTrashChangedState?.Invoke(null, eventArgs);
                }
            }

            // The result starts as the inverse of the error flag; RunComplete forces it to true
            // later.
            ExecutionEventArgs eaDelFile = new(DeleteRecyclerTask.Instance) { Result = !data.IsErrorOccurred };

            // Uses the days, hours, minutes, seconds constructor, so a TimeRemaining of 125 gives
            // 2 minutes 5 seconds.
            TimeSpan ts = new(0, 0, 0, data.TimeRemaining);
            eaDelFile.RemainingTime = Helper.GetFormatedTimeString(ts);

            // When both counters are zero there is no pass information, so the text stays empty
            // instead of showing 0 of 0.
            if (data.PassCurrent == 0 && data.PassTotal == 0)
            {
                eaDelFile.Pass = string.Empty;
            }
            else
            {
                eaDelFile.Pass = string.Format(Strings.NOfM, data.PassCurrent, data.PassTotal);
            }

            if (data.ItemCurrent == 0 && data.ItemTotal == 0)
            {
                eaDelFile.Itemcount = string.Empty;
            }
            else
            {
                // The "#,##0" format groups digits, so 1234567 becomes "1,234,567" under a culture
                // that uses a comma separator.
                eaDelFile.Itemcount = string.Format(Strings.NOfM, data.ItemCurrent.ToString("#,##0"), data.ItemTotal.ToString("#,##0"));
            }

            eaDelFile.ProgressInPercent = data.Progress;
            eaDelFile.ObjectName = data.ItemName;
            eaDelFile.Status = Strings.DeletingObjects;
            eaDelFile.TotalBytesToDo = data.TotalBytesAnalyze;

            // Only non-empty names replace the cache, so an update without a name keeps the
            // previous item.
            if (!string.IsNullOrEmpty(eaDelFile.ObjectName))
            {
                _cachedObjectName = eaDelFile.ObjectName;
            }

            // Errors are handled first and end the item: they produce a report row with the error
            // text and a finished state.
            if (data.IsErrorOccurred)
            {
                _itemErrorReported = true;
                eaDelFile.ExecutionFinished = true;

                // The bitmask test is true only when every bit of the flag is set in Win32Error;
                // such codes use the application's own messages instead of system text.
                if ((data.Win32Error & ManagedMethods.userDefinedErrorMessageFlag) == ManagedMethods.userDefinedErrorMessageFlag)
                {
                    eaDelFile.ErrMsg = ManagedMethods.GetUserDefinedErrorMessage(data.Win32Error);
                }
                else
                {
                    eaDelFile.ErrMsg = ManagedMethods.GetWin32ErrMsg(data.Win32Error);
                }

                eaDelFile.DatagridViewLogRowMessage = eaDelFile.ObjectName + " " + eaDelFile.ErrMsg;
                InsertItemsIntoReportEventArgs e = new(eaDelFile.ObjectName, data.ItemDoneSize, eaDelFile.ErrMsg);

                InsertItemsIntoReport?.Invoke(null, e);
                DeleteTrashChangedState?.Invoke(null, eaDelFile);
                return true;
            }

            // In an analysis-only run a found item is reported as erasable and nothing is erased.
            if (data.IsItemFound && _analyseOnly)
            {
                eaDelFile.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, eaDelFile.ObjectName);
                InsertItemsIntoReportEventArgs e = new(eaDelFile.ObjectName, data.ItemDoneSize, Strings.CanSecurelyDeleted);
                InsertItemsIntoReport?.Invoke(null, e);
                DeleteTrashChangedState?.Invoke(null, eaDelFile);
                return true;
            }

            if (data.IsItemErase)
            {
                // Per-item progress is flagged to stay out of the log; the report row comes later
                // with the IsItemDone update.
                eaDelFile.SuppressFromLog = true;
                eaDelFile.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, eaDelFile.ObjectName);
                DeleteTrashChangedState?.Invoke(null, eaDelFile);
                return true;
            }

            if (data.IsItemDone)
            {
                // The engine's outcome value sets both the report text and the log line for the
                // finished item.
                InsertItemsIntoReportEventArgs e = new(eaDelFile.ObjectName, data.ItemDoneSize, EraseOutcomeTexts.ReportResult(data.Outcome));
                eaDelFile.DatagridViewLogRowMessage = EraseOutcomeTexts.LogLine(data.Outcome, eaDelFile.ObjectName);

                InsertItemsIntoReport?.Invoke(null, e);
                DeleteTrashChangedState?.Invoke(null, eaDelFile);
                return true;
            }

            // During enumeration ObjectName carries the "objects found" message, and the pass and
            // time fields are blanked because no pass has started.
            if (data.ProcessStep.HasFlag(ListEraseProcessingStep.Enum))
            {
                string count = data.ItemTotal.ToString("#,##0");

                eaDelFile.Status = Strings.CalculatingObjectCount;
                eaDelFile.ObjectName = string.Format(Strings.ObjectsFound, count);
                eaDelFile.Itemcount = count;
                eaDelFile.Pass = string.Empty;
                eaDelFile.RemainingTime = string.Empty;
                eaDelFile.SuppressFromLog = true;

                DeleteTrashChangedState?.Invoke(null, eaDelFile);
                return true;
            }

            if (data.ProcessStep.HasFlag(ListEraseProcessingStep.Erase))
            {
                // Falls back to the cached name, so an Erase-step update without a name still
                // shows the item being wiped.
                if (string.IsNullOrEmpty(eaDelFile.ObjectName))
                {
                    eaDelFile.ObjectName = _cachedObjectName;
                }

                eaDelFile.SuppressFromLog = true;
                eaDelFile.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, eaDelFile.ObjectName);

                DeleteTrashChangedState?.Invoke(null, eaDelFile);
                return true;
            }

            // The final update forces 100 percent and success, whatever progress and error state
            // the data carried.
            if (data.ProcessStep.HasFlag(ListEraseProcessingStep.RunComplete))
            {
                eaDelFile.ProgressInPercent = 100;
                eaDelFile.Result = true;
                eaDelFile.RemainingTime = "";
                eaDelFile.DatagridViewLogRowMessage = Strings.FilesDeleted;

                DeleteTrashChangedState?.Invoke(null, eaDelFile);
                return true;
            }

            // Updates matching no case are ignored, and the engine is told to continue.
            return true;
        }
    }
}
