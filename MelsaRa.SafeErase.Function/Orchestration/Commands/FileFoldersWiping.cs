/*
 * Runs a secure-erase request for a task's list of files and folders through
 * ServiceInterface.RunList and turns each progress callback from the erase engine into two static
 * events: a state event for the live view and a report event for the result report.
 * StartProcessing resets the per-run static state, registers DelFileCallback, and for the picture
 * preview cache task wraps the run in an Explorer restart. Unless it is only analysing, it then
 * does task-specific browser cleanup, deleting a container from WebCacheV01.dat and reporting
 * success, a lock with the locking processes, or a database error. DelFileCallback reads the
 * static fields set by StartProcessing, so StartProcessing must run before the engine calls back,
 * and all runs share that state. Small static predicates hold the reporting and link policy used
 * by both paths.
 */
using System;
using System.Threading;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Browser.WebCache;
using Microsoft.Isam.Esent.Interop;
using Environment = System.Environment;
using Path = System.IO.Path;
using EraseMethod = MelsaRa.SafeErase.Function.Core.EraseMethod;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands
{
    internal class FileFoldersWiping
    {
        /// <summary>
        /// Captured once when the type is initialised; StartProcessing and DelFileCallback put it
        /// on the current thread's UI culture so Strings resources resolve in that language even
        /// when the callback arrives on another thread.
        /// </summary>
        private static readonly System.Globalization.CultureInfo CurrentCulture = SharedConfig.CurrentCulture;

        //erase state event
        internal static event EventHandler<ExecutionEventArgs>? FileFoldersWipingChangedState;

        //report event
        internal static event EventHandler<InsertItemsIntoReportEventArgs>? InsertItemsIntoReport;

        /// <summary>
        /// Erases one path with the user's standard method, never in analysis mode, and routes its
        /// progress through DelFileCallback. The static run state that the callback reads (_task,
        /// _analyseOnly, _cachedObjectName) is not reset here, so it keeps whatever the last
        /// StartProcessing call set.
        /// </summary>
        internal static bool SecureDeleteFile(string path)
        {
            try
            {
                var sMethod = SharedConfig.UserSettings.StdMethod;
                // Assigned before the run starts so that this run's progress reaches
                // DelFileCallback.
                ServiceInterface._listCallback = DelFileCallback;

                return ServiceInterface.RunList(path, sMethod, false);
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
                // A bare throw rethrows the same exception with its original stack trace after
                // logging.
                throw;
            }
        }

        //do the secure delete file task
        //no wipe of free or slack space here
        static bool _analyseOnly;
        /// <summary>
        /// Set by the first graceful stop answer in DelFileCallback so that only one callback
        /// returns false for a non-immediate stop; reset at the start of each run.
        /// </summary>
        static bool _stopProcessingSent;
        /// <summary>
        /// Last non-empty item name seen by DelFileCallback, used for Erase-step callbacks that
        /// carry no name.
        /// </summary>
        static string _cachedObjectName;
        /// <summary>
        /// Task passed to every ExecutionEventArgs raised from DelFileCallback; set by
        /// StartProcessing.
        /// </summary>
        static Tasks.BaseTask _task;
        /// <summary>
        /// Names of the processes holding a file open, replaced each time a lock is examined; the
        /// ForEach delegates below read its Count while building the message.
        /// </summary>
        static List<string> lockingProcesses;

        /// <summary>
        /// An empty filesFolders array skips the erase and the request-failure check but still runs
        /// the browser cleanup below. With analyzeOnly true, RunList only analyses and none of the
        /// cleanup blocks run. Each cleanup block compares the task Id with one task type's
        /// IdString and runs on its own.
        /// </summary>
        internal static void StartProcessing(EraseMethod method, bool analyzeOnly, string[] filesFolders, Tasks.BaseTask taskToDo)
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            _task = taskToDo;
            _analyseOnly = analyzeOnly;
            _cachedObjectName = string.Empty;
            _stopProcessingSent = false;
            // Cleared so that the failure check after RunList only sees item errors from this run.
            itemErrorReported_ = false;

            #region erase files
            if ((filesFolders.Length > 0))
            {
                ServiceInterface._listCallback = DelFileCallback;

                // Links are followed only for the files and folders task and only when the user
                // setting allows it.
                var followLinks = ShouldFollowLinks(taskToDo, SharedConfig.UserSettings.FollowLinksInFolders);
                // Starts true; in the picture-cache path it changes only if explorerRestart.Erase
                // invokes the lambda, so a run that Erase never starts is not reported as a
                // request failure.
                var allSucceeded = true;

                // Only a real erase of the picture preview cache goes through the Explorer
                // restart; analysis of that task takes the plain RunList path.
                if (!analyzeOnly && taskToDo is Tasks.DeletePicturePreviewCacheTask)
                {
                    // Run the erase while Explorer has released the image-cache files.
                    var explorerRestart = CreateExplorerRestart(taskToDo);
                    explorerRestart.Erase(filesFolders, CanAskUser,
                        () => allSucceeded = ServiceInterface.RunList(filesFolders, method, analyzeOnly, followLinks));
                }
                else
                {
                    allSucceeded = ServiceInterface.RunList(filesFolders, method, analyzeOnly, followLinks);
                }

                // A request-level failure line is added only when RunList returned false, no
                // callback has already reported an item error, and no stop was requested. For
                // example, RunList returning false after one item error was shown adds no extra
                // line.
                if (!allSucceeded && MustReportRequestFailure(itemErrorReported_,
                    MessageChannel.StopProcessingRequested))
                {
                    ReportRequestFailure(taskToDo);
                }
            }
            #endregion  //erase files

            #region other work depends on the task
            if (!analyzeOnly)
            {
                #region clean up IE 11 history
                // History cleanup deletes the "history" container from WebCacheV01.dat, reports
                // the outcome, and then calls CleanUpIEBrowsingHistory whatever that outcome was.
                if (taskToDo.Id == new Guid(DeleteIEHistoryTask.IdString))
                {
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    const string subPath = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
                    // The leading backslash in subPath supplies the separator after the
                    // LocalApplicationData folder.
                    var fileName = localAppData + subPath;

                    var result = ServiceInterface.DelFromWebcacheV01(fileName, "history");
                    bool hadSuccess;

                    // errOK and errOKClosedIEFirst both count as success; WebCacheResultText tells
                    // them apart in the report text.
                    if (result == ManagedMethods.errOK || result == ManagedMethods.errOKClosedIEFirst)
                    {
                        hadSuccess = true;
                    }
                    else
                    {
                        hadSuccess = false;
                    }

                    if (hadSuccess)
                    {
                        InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(fileName, 0,
                            WebCacheResultText(result)));

                        // Within this branch Result is always true, because the same success test
                        // was already passed.
                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo)
                        {
                            Result = result == ManagedMethods.errOK || result == ManagedMethods.errOKClosedIEFirst,
                            ObjectName = fileName,
                            DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, fileName),
                        });
                    }
                    else
                    {
                        // The ESENT FileAccessDenied code is cast to int and compared with the
                        // returned code, so this branch applies when the database file is locked.
                        if (result == (int)JET_err.FileAccessDenied) //locked by another process
                        {
                            // The message is "LockedBy " followed by each process name; "; " is
                            // appended after a name only when the list has more than one entry,
                            // and with no locking process it stays "LockedBy ".
                            var errorMessage = Strings.LockedBy + " ";
                            lockingProcesses = ServiceInterface.WhoIsLocking(fileName).ToList();
                            lockingProcesses.ForEach(delegate (String name)
                            {
                                errorMessage = errorMessage + name;

                                if (lockingProcesses.Count > 1)
                                {
                                    errorMessage = errorMessage + "; ";
                                }
                            });
                            // Always false here, since result is FileAccessDenied in this branch;
                            // the value is written to the log and used as the event Result.
                            var succeeded = result == ManagedMethods.errOK;

                            ServiceInterface.WriteToLog("res ist " + succeeded.ToString());
                            FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo)
                            {
                                Result = succeeded,
                                ObjectName = fileName,
                                DatagridViewLogRowMessage = string.Concat(fileName, " ", errorMessage),
                                ErrMsg = errorMessage,
                            });

                            // Database entries are reported with a byte count of 0.
                            var insertIntoLogEventArgsRes = new InsertItemsIntoReportEventArgs(fileName, 0, errorMessage);
                            InsertItemsIntoReport?.Invoke(null, insertIntoLogEventArgsRes);
                        }
                        else
                        {
                            // Any other failing code is reported as the generic DatabaseError
                            // text; the code itself does not appear in the message.
                            var insertIntoReportEventArgs =
                                new InsertItemsIntoReportEventArgs(fileName, 0, Strings.DatabaseError);
                            InsertItemsIntoReport?.Invoke(null, insertIntoReportEventArgs);

                            FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo)
                            {
                                Result = result == ManagedMethods.errOK || result == ManagedMethods.errOKClosedIEFirst,
                                ObjectName = fileName,
                                DatagridViewLogRowMessage = string.Concat(fileName, " ", Strings.DatabaseError),
                                ErrMsg = Strings.DatabaseError,
                            });
                        }
                    }

                    // Runs after the WebCache step whether it succeeded, hit a lock or failed.
                    IEHelper.CleanUpIEBrowsingHistory();
                }
                #endregion

                #region clean up IE downloads
                // Downloads cleanup has no WebCache step; it only calls the helper.
                if (taskToDo.Id == new Guid(DeleteIEDownloadsTask.IdString))
                {
                    IEHelper.CleanUpIEDownloads();
                }
                #endregion

                #region clean up IE passwords
                if (taskToDo.Id == new Guid(DeleteIEPasswordsTask.IdString))
                {
                    // Passwords cleanup also clears stored form data, in this order.
                    IEHelper.CleanUpIEPasswords(false /*not all cleanup*/);
                    IEHelper.CleanUpIEFormData();
                }
                #endregion

                #region clean up IE cookies
                // Cookies cleanup follows the same pattern as history but deletes the "cookies"
                // container and logs the raw result code before evaluating it.
                if (taskToDo.Id == new Guid(DeleteIECookiesTask.IdString))
                {
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    const string subPath = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
                    var fileName = string.Format("{0}{1}", localAppData, subPath);

                    var result = ServiceInterface.DelFromWebcacheV01(fileName, "cookies");
                    ServiceInterface.WriteToLog("result ist " + result.ToString());
                    bool hadSuccess;

                    if (result == ManagedMethods.errOK || result == ManagedMethods.errOKClosedIEFirst) //OK or OKCloseIEFirst
                    {
                        hadSuccess = true;
                    }
                    else
                    {
                        hadSuccess = false;
                    }

                    if (hadSuccess)
                    {
                        InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(fileName, 0,
                            WebCacheResultText(result)));

                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo)
                        {
                            Result = result == ManagedMethods.errOK || result == ManagedMethods.errOKClosedIEFirst,
                            ObjectName = fileName,
                            DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, fileName),
                        });
                    }
                    else
                    {
                        //error code reported is not 0 (OK)
                        //or 2 (OKClosedIEFirst)

                        if (result == (int)JET_err.FileAccessDenied) //it is locked
                        {
                            var errorMessage = Strings.LockedBy + " ";
                            lockingProcesses = ServiceInterface.WhoIsLocking(fileName).ToList();
                            lockingProcesses.ForEach(delegate (String name)
                            {
                                errorMessage = errorMessage + name;

                                if (lockingProcesses.Count > 1)
                                {
                                    errorMessage = errorMessage + "; ";
                                }
                            });

                            // Result evaluates to false here, since the code is FileAccessDenied.
                            FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo)
                            {
                                Result = result == ManagedMethods.errOK || result == ManagedMethods.errOKClosedIEFirst,
                                ObjectName = fileName,
                                DatagridViewLogRowMessage = string.Concat(fileName, " ", errorMessage),
                                ErrMsg = errorMessage,
                            });

                            var insertIntoLogEventArgsRes = new InsertItemsIntoReportEventArgs(fileName, 0, errorMessage);
                            InsertItemsIntoReport?.Invoke(null, insertIntoLogEventArgsRes);
                        }
                        else
                        {
                            var insertIntoReportEventArgs =
                                new InsertItemsIntoReportEventArgs(fileName, 0, Strings.DatabaseError);
                            InsertItemsIntoReport?.Invoke(null, insertIntoReportEventArgs);

                            FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo)
                            {
                                Result = result == ManagedMethods.errOK || result == ManagedMethods.errOKClosedIEFirst,
                                ObjectName = fileName,
                                DatagridViewLogRowMessage = string.Concat(fileName, " ", Strings.DatabaseError),
                                ErrMsg = Strings.DatabaseError,
                            });
                        }
                    }

                    // Runs after the WebCache step regardless of its result.
                    IEHelper.CleanUpIECookies();
                }
                #endregion

                #region clean up IE temporary files
                // Temporary files cleanup deletes the "cache" container and then calls
                // CleanUpIETempFiles whatever the result.
                if (taskToDo.Id == new Guid(DeleteIETempFilesTask.IdString))
                {
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    const string subPath = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
                    var fileName = string.Format("{0}{1}", localAppData, subPath);

                    /* IE10 and higher... */
                    var result = ServiceInterface.DelFromWebcacheV01(fileName, "cache");
                    bool hadSuccess;

                    // Same success rule as the other WebCache blocks: errOK or errOKClosedIEFirst.
                    if (result == ManagedMethods.errOK || result == ManagedMethods.errOKClosedIEFirst)
                    {
                        hadSuccess = true;
                    }
                    else
                    {
                        hadSuccess = false;
                    }

                    if (hadSuccess)
                    {
                        InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(fileName, 0,
                            WebCacheResultText(result)));

                        FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo)
                        {
                            Result = result == ManagedMethods.errOK || result == ManagedMethods.errOKClosedIEFirst,
                            ObjectName = fileName,
                            DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, fileName),
                        });
                    }
                    else
                    {
                        // Lock case: the message lists the locking processes as in the history
                        // block.
                        if (result == (int)JET_err.FileAccessDenied) //locked by another process
                        {
                            var errorMessage = Strings.LockedBy + " ";
                            lockingProcesses = ServiceInterface.WhoIsLocking(fileName).ToList();
                            lockingProcesses.ForEach(delegate (String name)
                            {
                                errorMessage = errorMessage + name;
                                if (lockingProcesses.Count > 1)
                                {
                                    errorMessage = errorMessage + "; ";
                                }
                            });

                            FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo)
                            {
                                Result = result == ManagedMethods.errOK || result == ManagedMethods.errOKClosedIEFirst,
                                ObjectName = fileName,
                                DatagridViewLogRowMessage = string.Concat(fileName, " ", errorMessage),
                                ErrMsg = errorMessage,
                            });

                            var insertIntoLogEventArgsRes = new InsertItemsIntoReportEventArgs(fileName, 0, errorMessage);
                            InsertItemsIntoReport?.Invoke(null, insertIntoLogEventArgsRes);
                        }
                        else
                        {
                            var insertIntoReportEventArgs =
                                new InsertItemsIntoReportEventArgs(fileName, 0, Strings.DatabaseError);
                            InsertItemsIntoReport?.Invoke(null, insertIntoReportEventArgs);

                            FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(taskToDo)
                            {
                                Result = result == ManagedMethods.errOK || result == ManagedMethods.errOKClosedIEFirst,
                                ObjectName = fileName,
                                DatagridViewLogRowMessage = string.Concat(fileName, " ", Strings.DatabaseError),
                                ErrMsg = Strings.DatabaseError,
                            });
                        }
                    }

                    // Runs after the WebCache step regardless of its result.
                    IEHelper.CleanUpIETempFiles();
                }
                #endregion
            }      
            #endregion
        }

        /// <summary>
        /// Whether error dialogs may be shown to the user - false in silent mode or when no
        /// question event listener is subscribed (see MessageChannel.QuestionEventListenersExist).
        /// </summary>
        private static bool CanAskUser =>
            !CommandLineArgs.StartInSilentMode && MessageChannel.QuestionEventListenersExist;

        /// <summary>
        /// Called only after a successful WebCache deletion: errOK yields WebCache_EntriesErased,
        /// and any other code, in practice errOKClosedIEFirst, yields WebCache_EntriesDeleted.
        /// </summary>
        private static string WebCacheResultText(int result)
        {
            return result == ManagedMethods.errOK
                ? Strings.WebCache_EntriesErased
                : Strings.WebCache_EntriesDeleted;
        }

        /// <summary>
        /// The confirm delegate asks the user and also answers no if a stop was requested by then.
        /// The status delegate raises the state event with the given message and sets ErrMsg only
        /// when success is false.
        /// </summary>
        private static ExplorerRestartForImageCache CreateExplorerRestart(Tasks.BaseTask task)
        {
            return new ExplorerRestartForImageCache(
                RestartManager.Instance,
                ExplorerShell.Instance,
                () => AskToRestartExplorer() && !MessageChannel.StopProcessingRequested,
                (message, success) => FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(task)
                {
                    Result = success,
                    DatagridViewLogRowMessage = message,
                    ErrMsg = success ? null : message
                }));
        }

        /// <summary>
        /// Ask the user whether Explorer may be restarted to release the image-cache files.
        /// Returns true only when the user answers Yes.
        /// </summary>
        internal static bool AskToRestartExplorer()
        {
            // Yes sits in the middle button and No on the right, the left button is blank, and No
            // is the default. The shortcut characters take the first character of each
            // abbreviation string, so those strings must not be empty.
            var qea = new MessageChannel.QuestionEventArgs
            {
                QuestionParameters =
                {
                    Caption = Strings.RestartFileExplorerCaption,
                    MessageText = Strings.RestartFileExplorerQuestion,
                    ButtonRightText = Strings.No,
                    ButtonRightResult = Strings.No,
                    ButtonRightResultChar = Strings.NoAbbreviation[0],
                    ButtonMiddleText = Strings.Yes,
                    ButtonMiddleResult = Strings.Yes,
                    ButtonMiddleResultChar = Strings.YesAbbreviation[0],
                    ButtonLeftText = string.Empty,
                    ButtonLeftResult = string.Empty,
                    MessageIcon = MessageChannel.EIcon.Question,
                    DefaultDialogResult = Strings.No
                }
            };

            MessageChannel.SendQuestionEvent(qea, true);

            // The pressed button is compared by string with Strings.Yes, so any other answer,
            // including the default No, gives false.
            return MessageChannel.PressedButtonResult == Strings.Yes;
        }

        /// <summary>
        /// Error text reported for locked items. The image/thumbnail cache is special: when
        /// Explorer itself is the only process keeping the cache file open, it is reported as
        /// "used by File Explorer" instead of the generic "locked by explorer.exe".
        /// </summary>
        internal static string LockedErrorMessage(string path, IReadOnlyCollection<string> lockingProcessNames)
        {
            // For a cache file held only by Explorer this returns InUseByFileExplorer. With no
            // locking process it returns null so callers can fall back to the Win32 text.
            // Otherwise the names are joined, for example ["a.exe", "b.exe"] gives LockedBy + "
            // a.exe; b.exe" with no trailing separator.
            if (ExplorerImageCache.IsCacheFile(path) && ExplorerImageCache.IsLockedOnlyByExplorer(lockingProcessNames))
            {
                return Strings.InUseByFileExplorer;
            }

            return lockingProcessNames.Count == 0
                ? null
                : Strings.LockedBy + " " + string.Join("; ", lockingProcessNames);
        }

        #region ----------------------- DelFileCallback-------------------------
        /// <summary>
        /// Set by DelFileCallback whenever a callback carries an error with a non-zero Win32 code,
        /// including missing objects that are then ignored; reset by StartProcessing.
        /// </summary>
        static bool itemErrorReported_;

        /// <summary>
        /// A pipe-level failure that has no per-object result must still be reported.
        /// </summary>
        internal static bool MustReportRequestFailure(bool itemErrorReported, bool stopRequested)
        {
            // For example, (false, false) gives true; an item error already shown or a stop
            // request gives false.
            return !itemErrorReported && !stopRequested;
        }

        /// <summary>
        /// The cleaner tasks sweep fixed well-known paths which need not exist; a missing
        /// path is not an error, while a missing user-selected object is.
        /// </summary>
        internal static bool IsMissingObjectIgnored(Tasks.BaseTask task, uint win32Error)
        {
            // Every task that is not the files and folders task counts as a cleaner. A cleaner
            // hitting ERROR_PATH_NOT_FOUND is ignored, while the files and folders task with the
            // same code is reported.
            var cleanerTask = !(task is Tasks.DeleteFilesFoldersTask);
            var missingObject = win32Error == (uint)ManagedMethods.ERRORCODES.ERROR_FILE_NOT_FOUND
                                || win32Error == (uint)ManagedMethods.ERRORCODES.ERROR_PATH_NOT_FOUND;

            return cleanerTask && missingObject;
        }

        /// <summary>
        /// Report a request that failed before any object was processed; otherwise every
        /// selected object is left in limbo with an empty result.
        /// </summary>
        private static void ReportRequestFailure(Tasks.BaseTask task)
        {
            // The task name stands in for the object name, and ExecutionFinished marks the task as
            // done with Result false.
            ServiceInterface.WriteToLog("Erase request of task '" + task.Name + "' failed without a result per object");

            InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(task.Name, 0, Strings.EraseRequestFailed));

            FileFoldersWipingChangedState?.Invoke(null, new ExecutionEventArgs(task)
            {
                Result = false,
                ExecutionFinished = true,
                ObjectName = task.Name,
                ErrMsg = Strings.EraseRequestFailed,
                DatagridViewLogRowMessage = task.Name + " " + Strings.EraseRequestFailed
            });
        }

        /// <summary>
        /// Only the files and folders task offers following links; all other
        /// tasks never follow them.
        /// </summary>
        internal static bool ShouldFollowLinks(Tasks.BaseTask task, bool followLinksInFolders)
        {
            // For example, the setting is true but the task is a cleaner task: the result is
            // false.
            return followLinksInFolders && task is Tasks.DeleteFilesFoldersTask;
        }

        /// <summary>
        /// A cancelled erase that has already partly overwritten the data is reported as an
        /// error; such a callback is still processed after a stop request.
        /// </summary>
        internal static bool IsCancelledPartlyOverwritten(ListEraseCallbackData data)
        {
            // The error flag must also be set; the Win32 code alone does not qualify.
            return data.IsErrorOccurred && data.Win32Error == (uint)ManagedMethods.ERRORCODES.CANCELLED_BUT_PARTLY_OVERWRITTEN;
        }

        /// <summary>
        /// callback to update gridview
        /// </summary>
        /// <param name="listEventArgs"></param>
        /// <returns >true, if the erasing should run, false if it should be cancelled(only if ErrorOccured = true)</returns>
        internal static bool DelFileCallback(ListEraseCallbackData listEventArgs)
        {
            // Reset on every callback because the engine may call back on a thread whose UI
            // culture differs.
            if (!ReferenceEquals(System.Threading.Thread.CurrentThread.CurrentUICulture, CurrentCulture))
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            // After a stop request, an immediate stop returns false on every callback. A graceful
            // stop returns false only on the first callback; later ones fall through and are
            // processed normally. A cancelled-but-partly-overwritten error skips this check so it
            // still gets reported.
            if (MessageChannel.StopProcessingRequested && !IsCancelledPartlyOverwritten(listEventArgs))
            {
                if (MessageChannel.ImmediateStopRequested)
                {
                    return false; //terminate straight
                }

                // The immediate-stop test here is always true when reached, since the immediate
                // case returned above.
                if (!MessageChannel.ImmediateStopRequested && !_stopProcessingSent)
                {
                    _stopProcessingSent = true;
                    return false; //stop nicely
                }
            }

            // Pure cancellation polls get true after the stop check and raise no event.
            if (listEventArgs.CheckForCancelOnly)
            {
                return true;
            }

            // EnumStart and EnumComplete each raise a status event; if both flags are set, both
            // events are raised. Processing then continues, so the same callback can also raise a
            // progress event below.
            if (listEventArgs.IsStepChange) //change in process step
            {
                if (listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.EnumStart))
                {
                    var stepBeforeArgs = new ExecutionEventArgs(_task)
                    {
                        Status = Strings.CalculatingRemainingTime, //step name
                        Result = true
                    };
                    FileFoldersWipingChangedState?.Invoke(null, stepBeforeArgs);
                }

                if (listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.EnumComplete))
                {
                    var stepBeforeArgs = new ExecutionEventArgs(_task)
                    {
                        Status = Strings.DeletingObjects,
                        Result = true
                    };
                    FileFoldersWipingChangedState?.Invoke(null, stepBeforeArgs);
                }
            }

            // From here one ExecutionEventArgs is built and at most one branch raises it, tested
            // in this order: error, analysis find, item erase, item done, run complete, erase
            // step, enumeration step. A callback that matches none returns true with no event.
            var execEventArgs = new ExecutionEventArgs(_task)
            {
                Result = !listEventArgs.IsErrorOccurred
            };
            // TimeRemaining is seconds and the constructor normalises it, for example 3725 seconds
            // becomes 1 hour, 2 minutes and 5 seconds.
            var ts = new TimeSpan(0, 0, 0, listEventArgs.TimeRemaining);

            execEventArgs.RemainingTime = Helper.GetFormatedTimeString(ts);

            // Both zero means no pass information and gives an empty text; for example 1 and 3 are
            // formatted through NOfM.
            if ((listEventArgs.PassCurrent == 0 &&
                 listEventArgs.PassTotal == 0))
            {
                execEventArgs.Pass = string.Empty;
            }
            else
            {
                execEventArgs.Pass = string.Format(Strings.NOfM, listEventArgs.PassCurrent,
                    listEventArgs.PassTotal);
            }

            if ((listEventArgs.ItemCurrent == 0 &&
                 listEventArgs.ItemTotal == 0))
            {
                execEventArgs.Itemcount = string.Empty;
            }
            else
            {
                // Counts use group separators from the current culture, for example 12345 becomes
                // "12,345" under an English culture.
                execEventArgs.Itemcount = string.Format(Strings.NOfM, listEventArgs.ItemCurrent.ToString("#,##0"),
                    listEventArgs.ItemTotal.ToString("#,##0"));
            }

            execEventArgs.ProgressInPercent = listEventArgs.Progress;
            execEventArgs.ObjectName = listEventArgs.ItemName;
            execEventArgs.Status = Strings.DeletingObjects;
            execEventArgs.TotalBytesToDo = listEventArgs.TotalBytesAnalyze;

            // Empty names do not overwrite the cache, so Erase-step callbacks without a name reuse
            // the last named item.
            if (!string.IsNullOrEmpty(execEventArgs.ObjectName))
            {
                _cachedObjectName = execEventArgs.ObjectName; //cache for the next callback
            }

            // An error flag with Win32Error 0 is not handled here; it falls through to the later
            // branches with Result false.
            if (listEventArgs.IsErrorOccurred &&
                listEventArgs.Win32Error != 0)
            {
                itemErrorReported_ = true;

                // Ignored missing objects raise no event but have already set itemErrorReported_,
                // so they also suppress the request-failure report.
                if (IsMissingObjectIgnored(_task, listEventArgs.Win32Error))
                {
                    ServiceInterface.WriteToLog("Not found, nothing to erase: " + execEventArgs.ObjectName);
                    return true; //clean up sweeps fixed paths which need not exist
                }

                execEventArgs.ExecutionFinished = true;

                // The user-defined branch is chosen when every bit of FACILITY_USER_DEFINED_ERROR
                // is set in the code.
                if ((listEventArgs.Win32Error & (uint)ManagedMethods.ERRORCODES.FACILITY_USER_DEFINED_ERROR) ==
                (uint)ManagedMethods.ERRORCODES.FACILITY_USER_DEFINED_ERROR)
                {
                    // -- it is a user defined error 
                    execEventArgs.ErrMsg =
                        ManagedMethods.GetUserDefinedErrorMessage(listEventArgs.Win32Error);
                }
                else if ((listEventArgs.Win32Error) ==
                    (uint)ManagedMethods.ERRORCODES.ERROR_SHARING_VIOLATION)
                {
                    // object is locked by another process, show name...
                    lockingProcesses = ServiceInterface.WhoIsLocking(execEventArgs.ObjectName).ToList();
                    // On a sharing violation the locking processes are looked up for the item; a
                    // null from LockedErrorMessage, meaning none were found, falls back to the
                    // Win32 text.
                    execEventArgs.ErrMsg = LockedErrorMessage(execEventArgs.ObjectName, lockingProcesses)
                        ?? ManagedMethods.GetWin32ErrMsg(listEventArgs.Win32Error); //no locking process found
                }
                else
                {
                    execEventArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(listEventArgs.Win32Error);
                }

                execEventArgs.DatagridViewLogRowMessage = execEventArgs.ObjectName + " " + execEventArgs.ErrMsg;

                // The report line carries the item's done size together with the error text.
                var insertIntoLogEventArgs = new InsertItemsIntoReportEventArgs(execEventArgs.ObjectName, listEventArgs.ItemDoneSize, execEventArgs.ErrMsg);
                InsertItemsIntoReport?.Invoke(null, insertIntoLogEventArgs);

                FileFoldersWipingChangedState?.Invoke(null, execEventArgs);

                // Returning true lets the run continue with the next item after a per-item error.
                return true;
            }

            // In analysis mode each found item is reported as erasable with its size instead of
            // being erased.
            if (listEventArgs.IsItemFound &&
                _analyseOnly)
            {
                // data per item is found, show it
                var insertIntoLogEventArgs = new InsertItemsIntoReportEventArgs(execEventArgs.ObjectName, listEventArgs.ItemDoneSize, Strings.CanSecurelyDeleted);
                InsertItemsIntoReport?.Invoke(null, insertIntoLogEventArgs);
                execEventArgs.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, execEventArgs.ObjectName);

                FileFoldersWipingChangedState?.Invoke(null, execEventArgs);

                return true;
            }

            // The item is shown in the view while it is being erased but marked SuppressFromLog,
            // and no report line is added.
            if (listEventArgs.IsItemErase)
            {
                // item is being erased, show it
                execEventArgs.SuppressFromLog = true;
                execEventArgs.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, execEventArgs.ObjectName);

                FileFoldersWipingChangedState?.Invoke(null, execEventArgs);

                return true;
            }

            // EraseOutcomeTexts builds the displayed name from the outcome and link target; that
            // name is used for both the report line and the view.
            if (listEventArgs.IsItemDone)
            {
                // per item info and item is done...
                execEventArgs.ObjectName = EraseOutcomeTexts.ObjectName(execEventArgs.ObjectName, listEventArgs.Outcome, listEventArgs.LinkTarget);

                var insertIntoLogEventArgs = new InsertItemsIntoReportEventArgs(execEventArgs.ObjectName, listEventArgs.ItemDoneSize, EraseOutcomeTexts.ReportResult(listEventArgs.Outcome));

                execEventArgs.DatagridViewLogRowMessage = EraseOutcomeTexts.LogLine(listEventArgs.Outcome, execEventArgs.ObjectName);

                InsertItemsIntoReport?.Invoke(null, insertIntoLogEventArgs);

                FileFoldersWipingChangedState?.Invoke(null, execEventArgs);

                return true;
            }

            // The run-complete step forces 100 percent and success, and clears the remaining time
            // and log line.
            if (listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.RunComplete))
            {
                execEventArgs.ProgressInPercent = 100;
                execEventArgs.Result = true;
                execEventArgs.RemainingTime = "";
                execEventArgs.DatagridViewLogRowMessage = "";
                FileFoldersWipingChangedState?.Invoke(null, execEventArgs);

                return true;
            }

            // Erase-step progress may arrive without a name, so the cached name from an earlier
            // callback fills it in.
            if (listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.Erase))
            {
                if (String.IsNullOrEmpty(execEventArgs.ObjectName))
                {
                    execEventArgs.ObjectName = _cachedObjectName;
                }

                execEventArgs.SuppressFromLog = true;//db logentry
                execEventArgs.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, execEventArgs.ObjectName);


                FileFoldersWipingChangedState?.Invoke(null, execEventArgs);

                return true;
            }

            // During enumeration the status shows object counting and the log line stays empty.
            if (listEventArgs.ProcessStep.HasFlag(ListEraseProcessingStep.Enum))
            {
                execEventArgs.Status = Strings.CalculatingObjectCount;
                execEventArgs.DatagridViewLogRowMessage = string.Empty;

                FileFoldersWipingChangedState?.Invoke(null, execEventArgs);

                return true;
            }

            // Unhandled combinations still continue the run.
            return true;
        }
        #endregion
    }
}
