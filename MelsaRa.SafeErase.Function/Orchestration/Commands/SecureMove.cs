/*
 * Connects the native secure-move service to the application's event-driven UI. The static
 * constructor registers PromptCallback as the service's prompt handler. StartProcessing resets
 * per-run state, installs SecureMoveCallback and calls ServiceInterface.MoveFiles. The service
 * then calls back with step changes, progress, item results and errors, which become
 * SecureMoveChangedState and InsertItemsIntoReport events. The two static flags are shared by the
 * callback and StartProcessing: one limits a graceful stop to a single false return, and the other
 * records item errors so StartProcessing can decide whether to report a whole-request failure.
 */
using System;
using System.Globalization;
using System.Threading;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using static MelsaRa.SafeErase.Function.Platform.NativeMethods;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands;

/// <summary>
/// Securely moves files and folders and reports prompts, progress and results
/// </summary>
internal class SecureMove
{
    /// <summary>
    /// Carries status, progress and per-item results; every raise in this class passes a null
    /// sender.
    /// </summary>
    internal static event EventHandler<ExecutionEventArgs> SecureMoveChangedState;
    /// <summary>
    /// Raised once per finished or failed item, and once more when the whole request fails without
    /// per-item results.
    /// </summary>
    internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;
    private static readonly CultureInfo CurrentCulture;
    /// <summary>
    /// Set when the callback returns false for a non-immediate stop; later callbacks then skip the
    /// stop branch and report progress normally.
    /// </summary>
    private static bool _stopProcessingSent;
    /// <summary>
    /// Set by any item error during the run and passed to MustReportRequestFailure after MoveFiles
    /// returns.
    /// </summary>
    private static bool _itemErrorReported;

    static SecureMove()
    {
        CurrentCulture = SharedConfig.CurrentCulture;
        // Because this runs in the static constructor, the prompt handler is registered on the
        // first use of any static member, for example StartProcessing.
        ServiceInterface._userPrompt = PromptCallback;
    }

    internal static ESafeErasePromptAnswer PromptCallback(PROMPT_CALLBACK args)
    {
        // Native callbacks may arrive on threads with another UI culture, so the configured
        // culture is set before resource strings are read; the check compares references, so an
        // equal but distinct instance is still replaced.
        if (!ReferenceEquals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
        {
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
        }
        // Only these three prompt reasons are answered here; any other reason returns sepaUnknown.
        if (args.iPromptReason == ESafeErasePrompt.sepSecuremoveFileExisting ||
            args.iPromptReason == ESafeErasePrompt.sepSecuremoveReadonly ||
            args.iPromptReason == ESafeErasePrompt.sepSecuremoveSystemfile)
        {
            // Are there any listeners subscribed to the question event?
            if (MessageChannel.QuestionEventListenersExist)
            {
                // Message text
                string messageText = string.Empty;
                switch (args.iPromptReason)
                {
                    case ESafeErasePrompt.sepSecuremoveFileExisting:
                        // Each message is the formatted reason text for the file path, followed by
                        // a space and the shared "continue?" question.
                        messageText = string.Format(Strings.SecureMoveFileExisting, args.szFilepath) + " " + Strings.SecureMoveContinue;
                        break;
                    case ESafeErasePrompt.sepSecuremoveReadonly:
                        messageText = string.Format(Strings.SecureMoveReadonly, args.szFilepath) + " " + Strings.SecureMoveContinue;
                        break;
                    case ESafeErasePrompt.sepSecuremoveSystemfile:
                        messageText = string.Format(Strings.SecureMoveSystemFile, args.szFilepath) + " " + Strings.SecureMoveContinue;
                        break;
                }

                // Populate the QuestionEventArgs object with some values
                MessageChannel.QuestionEventArgs eventArgs = new MessageChannel.QuestionEventArgs();
                // Caption
                eventArgs.QuestionParameters.Caption = Strings.SecureMoveFiles;
                // Message text
                eventArgs.QuestionParameters.MessageText = messageText;
                // Left Button text
                eventArgs.QuestionParameters.ButtonLeftText = Strings.Yes;
                // Each button's result string is what MessageChannel.PressedButtonResult holds
                // afterwards, and the checks below map it to an answer.
                eventArgs.QuestionParameters.ButtonLeftResult = Strings.Yes;
                eventArgs.QuestionParameters.ButtonLeftResultChar = Strings.YesAbbreviation[0];
                // Middle Button text
                eventArgs.QuestionParameters.ButtonMiddleText = Strings.YesAll;
                // The "yes to all" button reports Strings.OK rather than Yes, which is how it is
                // told apart from the left button below.
                eventArgs.QuestionParameters.ButtonMiddleResult = Strings.OK;
                eventArgs.QuestionParameters.ButtonMiddleResultChar = Strings.YesAllAbbreviation[0];
                // Right Button text
                eventArgs.QuestionParameters.ButtonRightText = Strings.No;
                eventArgs.QuestionParameters.ButtonRightResult = Strings.No;
                eventArgs.QuestionParameters.ButtonRightResultChar = Strings.NoAbbreviation[0];
                // Message Icon
                eventArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Question;
                // Default result
                eventArgs.QuestionParameters.DefaultDialogResult = Strings.Yes;

                // Raise the question event and sleep until the whole process is continuing

                MessageChannel.SendQuestionEvent(eventArgs, true);

                // A pressed result that matches none of the three strings falls through to
                // sepaUnknown at the end.
                if (MessageChannel.PressedButtonResult == Strings.Yes)
                {
                    return ESafeErasePromptAnswer.sepaAllow;
                }
                if (MessageChannel.PressedButtonResult == Strings.OK)
                {
                    return ESafeErasePromptAnswer.sepaAllowAllways;
                }
                else if (MessageChannel.PressedButtonResult == Strings.No)
                {
                    return ESafeErasePromptAnswer.sepaIgnore;
                }
            }
            else
            {
                // With no listener to ask, the item is ignored without a prompt.
                return ESafeErasePromptAnswer.sepaIgnore;
            }
        }
        return ESafeErasePromptAnswer.sepaUnknown;
    }

    /// <summary>
    /// filesFolders must not be null, because its Length is read before any other check.
    /// </summary>
    internal static void StartProcessing(EraseMethod engineMethod, string[] filesFolders, string targetForMove)
    {
        Thread.CurrentThread.CurrentUICulture = CurrentCulture;
        // Both flags are static, so they are reset here to keep state from an earlier run out of
        // this one.
        _stopProcessingSent = false;
        _itemErrorReported = false;
        // there are no files/folders to move
        if (filesFolders.Length == 0)
        {
            // Returning before the callback is installed means an empty list raises no events at
            // all.
            return;
        }

        // Assign the new callback function.
        ServiceInterface._listMoveCallback = SecureMoveCallback;

        // The erase method enum is passed to the native call as its integer value.
        bool success = ServiceInterface.MoveFiles(filesFolders, targetForMove, (int)engineMethod);
        // A failure is reported only when MustReportRequestFailure agrees, given whether item
        // errors were already reported and whether a stop was requested.
        if (!success && FileFoldersWiping.MustReportRequestFailure(_itemErrorReported, MessageChannel.StopProcessingRequested))
        {
            ReportRequestFailure();
        }
    }

    private static void ReportRequestFailure()
    {
        // With no task instance the report row and event use an empty object name.
        string objectName = Tasks.SecureMoveTask.Instance?.Name ?? string.Empty;
        ServiceInterface.WriteToLog("Secure move failed without a result per object");
        // Size 0 is passed because the failure belongs to the whole request rather than to one
        // item.
        InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(objectName, 0, Strings.EraseRequestFailed));
        SecureMoveChangedState?.Invoke(null, new ExecutionEventArgs(Tasks.SecureMoveTask.Instance)
        {
            Result = false,
            ExecutionFinished = true,
            ObjectName = objectName,
            ErrMsg = Strings.EraseRequestFailed,
            DatagridViewLogRowMessage = objectName + " " + Strings.EraseRequestFailed
        });
    }

    private static bool SecureMoveCallback(ListMoveCallbackData args)
    {
        if (!ReferenceEquals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
        {
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
        }
        // A stop request is only acted on when it is immediate or not yet signalled; otherwise
        // this callback continues below as usual.
        if (MessageChannel.StopProcessingRequested)
        {
            // stop immediately
            if (MessageChannel.ImmediateStopRequested)
            {
                return false;
            }
            // stop at predefined position
            else if (!MessageChannel.ImmediateStopRequested && !_stopProcessingSent)
            {
                // Only the first callback after a graceful stop request returns false.
                _stopProcessingSent = true;
                return false;
            }
        }

        // TimeRemaining is taken as seconds, so 125 becomes a TimeSpan of 2 minutes 5 seconds
        // before formatting.
        ExecutionEventArgs eventArgs = new ExecutionEventArgs(SecureMoveTask.Instance)
        {
            Result = !args.IsErrorOccurred,
            RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.TimeRemaining)),
            ProgressInPercent = args.Progress,
            ObjectName = args.ItemDoneName,
            TotalBytesToDo = args.TotalBytesAnalyze
        };

        // Both counters at zero means no pass information, so the pass text stays empty; otherwise
        // 1 and 3 are formatted through Strings.NOfM.
        if (args.PassCurrent == 0 && args.PassTotal == 0)
        {
            eventArgs.Pass = string.Empty;
        }
        else
        {
            eventArgs.Pass = string.Format(Strings.NOfM, args.PassCurrent, args.PassTotal);
        }

        if (args.ItemCurrent == 0 && args.ItemTotal == 0)
        {
            eventArgs.Itemcount = string.Empty;
        }
        else
        {
            // Counts get group separators from the thread's formatting culture, so 1234 becomes
            // "1,234" under an English culture.
            eventArgs.Itemcount = string.Format(Strings.NOfM, args.ItemCurrent.ToString("#,##0"), args.ItemTotal.ToString("#,##0"));
        }

        // process step changed
        if (args.IsStepChange)
        {
            // new process started
            if (args.ProcessStep.HasFlag(ListMoveProcessingStep.EnumStart))
            {
                // Step changes return early, so later checks (errors, item done) are not reached
                // in the same callback; the order of these blocks decides which flag wins.
                eventArgs.Status = Strings.CalculatingRemainingTime;
                SecureMoveChangedState?.Invoke(null, eventArgs);
                return true;
            }
            // enumeration is finished
            else if (args.ProcessStep.HasFlag(ListMoveProcessingStep.EnumComplete))
            {
                eventArgs.Status = Strings.DeletingObjects;
                SecureMoveChangedState?.Invoke(null, eventArgs);
                return true;
            }
        }

        // one item could not be moved
        if (args.IsErrorOccurred)
        {
            _itemErrorReported = true;
            // When the user-defined flag bit is set, the code is resolved as the service's own
            // message; otherwise it is treated as a Win32 error code.
            if ((args.Win32Error & ManagedMethods.userDefinedErrorMessageFlag) == ManagedMethods.userDefinedErrorMessageFlag)
            {
                eventArgs.ErrMsg = ManagedMethods.GetUserDefinedErrorMessage(args.Win32Error);
            }
            else
            {
                eventArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.Win32Error);
            }
            // A failed item is marked finished so its row shows the error as a final result.
            eventArgs.ExecutionFinished = true;
            eventArgs.DatagridViewLogRowMessage = eventArgs.ObjectName + " " + eventArgs.ErrMsg;

            InsertItemsIntoReportEventArgs eventItemArgs = new InsertItemsIntoReportEventArgs(args.ItemDoneName, args.ItemDoneSize, eventArgs.ErrMsg);
            InsertItemsIntoReport?.Invoke(null, eventItemArgs);
            SecureMoveChangedState?.Invoke(null, eventArgs);
            return true;
        }

        // one item is done
        if (args.IsItemDone)
        {
            // A successful item is reported with the "secure moved" text and its size.
            InsertItemsIntoReportEventArgs eventItemArgs = new InsertItemsIntoReportEventArgs(args.ItemDoneName, args.ItemDoneSize, Strings.SecureMoved);
            eventArgs.Status = Strings.DeletingObjects;
            eventArgs.DatagridViewLogRowMessage = string.Format(Strings.DeletedObject, args.ItemDoneName);
            InsertItemsIntoReport?.Invoke(null, eventItemArgs);
            SecureMoveChangedState?.Invoke(null, eventArgs);
            return true;
        }

        // one item process is started
        if (args.ProcessStep.HasFlag(ListMoveProcessingStep.Move))
        {
            // Per-item start notices update the UI but are marked to stay out of the log.
            eventArgs.SuppressFromLog = true;
            // text adjustment
            eventArgs.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, args.ItemDoneName);
            SecureMoveChangedState?.Invoke(null, eventArgs);
            return true;
        }

        // all files/folders are moved
        if (args.ProcessStep.HasFlag(ListMoveProcessingStep.RunComplete))
        {
            // The final notice forces 100 percent, a successful result and an empty remaining
            // time, whatever earlier items reported.
            eventArgs.ProgressInPercent = 100;
            eventArgs.Result = true;
            eventArgs.RemainingTime = "";
            eventArgs.DatagridViewLogRowMessage = Strings.FilesDeleted;
            SecureMoveChangedState?.Invoke(null, eventArgs);
            return true;
        }

        // files/folders are analyzed
        if (args.ProcessStep.HasFlag(ListMoveProcessingStep.Enum))
        {
            // During enumeration the status shows object counting and the log row text is cleared.
            eventArgs.Status = Strings.CalculatingObjectCount;
            eventArgs.DatagridViewLogRowMessage = string.Empty;
            SecureMoveChangedState?.Invoke(null, eventArgs);
            return true;
        }
        // Callbacks that match no case still return true, so the run continues.
        return true;
    }
}
