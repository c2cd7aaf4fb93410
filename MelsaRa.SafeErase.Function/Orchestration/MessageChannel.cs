/*
 * Holds static state shared across the process: two stop flags guarded by a lock, and a blocking
 * question-and-answer handshake. A worker calls SendQuestionEvent, which clears the last answer,
 * raises QuestionEvent and, if asked to, waits on WaitHandle. A handler then calls SendAnswer,
 * which stores the result of the pressed button and signals the handle, and the worker reads
 * PressedButtonResult. CancelResult chooses which button result of a question counts as
 * cancelling.
 */
using System;
using System.Threading;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Orchestration;

public class MessageChannel
{
    /// <summary>
    /// Guards only the two stop flags; the question state is not locked.
    /// </summary>
    private static readonly object LockObject = new object();
    private static bool _stopProcessing;
    private static bool _immediateStop;
    private static bool _pausedEngine;

    public static event QuestionEvent? QuestionEvent;

    public static EventHandler<PathNessaryEventArgs>? PathNessaryEvent;

    public static string PathResult = string.Empty;

    public static bool StopProcessingRequested
    {
        get { lock (LockObject) { return _stopProcessing; } }
        set { lock (LockObject) { _stopProcessing = value; } }
    }

    public static bool ImmediateStopRequested
    {
        get { lock (LockObject) { return _immediateStop; } }
        set { lock (LockObject) { _immediateStop = value; } }
    }

    public static bool QuestionEventListenersExist => QuestionEvent is not null;

    public static EventWaitHandle WaitHandle = new ManualResetEvent(initialState: false);

    private static string _pressedButtonResult = string.Empty;

    /// <summary>
    /// Runs before every question so that an earlier answer is not read back and a handle still set
    /// from the last answer cannot release the new wait.
    /// </summary>
    private static void ResetQuestionAnswer()
    {
        _pressedButtonResult = string.Empty;
        WaitHandle.Reset();
    }

    public static void SendQuestionEvent(QuestionEventArgs e, bool waitForAnswer)
    {
        ResetQuestionAnswer();

        // With no subscriber the method returns without waiting and PressedButtonResult stays
        // empty, so a call with waitForAnswer cannot block here.
        if (QuestionEvent is null)
        {
            return;
        }

        QuestionEvent.Invoke(null, e);

        if (waitForAnswer)
        {
            // Blocks the calling thread with no timeout until SendAnswer signals.
            WaitHandle.WaitOne();
        }
    }

    public static void SendAnswer(string? res)
    {
        // A null answer is stored as an empty string.
        _pressedButtonResult = res ?? string.Empty;
        WaitHandle.Set();
    }

    /// <summary>
    /// Returns the button result that should be treated as "cancel"/"abort"/"no",
    /// falling back to the rightmost shown button if none of the known cancel labels are present.
    /// </summary>
    public static string CancelResult(QuestionParameter parameter)
    {
        var buttons = new[]
        {
            parameter.ButtonLeftResult,
            parameter.ButtonMiddleResult,
            parameter.ButtonRightResult
        };

        // The known labels are tried in this order, so buttons Yes, No, Abort from left to right
        // yield Abort, even though No is shown first.
        foreach (var preferred in new[] { Strings.Abort, Strings.No, Strings.Ignore })
        {
            if (Array.IndexOf(buttons, preferred) >= 0)
            {
                return preferred;
            }
        }

        // With no known label, the rightmost non-empty result wins: for results A on the left, B
        // in the middle and an empty right, B is returned.
        if (!string.IsNullOrEmpty(parameter.ButtonRightResult))
        {
            return parameter.ButtonRightResult;
        }

        if (!string.IsNullOrEmpty(parameter.ButtonMiddleResult))
        {
            return parameter.ButtonMiddleResult;
        }

        return parameter.ButtonLeftResult ?? string.Empty;
    }

    /// <summary>
    /// Gets the result of the button pressed.
    /// </summary>
    /// <value>The pressed button result.</value>
    public static string PressedButtonResult
    {
        get { return _pressedButtonResult; }
    }

    /// <summary>
    /// Gets a value indicating whether the StopEvent is part of the methods that should wait for someone to stop or not.
    /// </summary>
    /// <returns><c>true</c> if the Stop-Event waits for something, <c>false</c> if not.</returns>
    public static bool CheckIfWaitForContinue()
    {
        return _pausedEngine;
    }

    public enum EIcon
    {
        Question,
        Info,
        Warning,
        Error
    }

    public class QuestionEventArgs : EventArgs
    {
        public QuestionParameter QuestionParameters;

        public QuestionEventArgs()
        {
        }

        public QuestionEventArgs(QuestionParameter parameter)
        {
            QuestionParameters = parameter;
        }
    }

    public class PathNessaryEventArgs : EventArgs
    {
        public PathNessaryEventArgs()
        {
        }
    }

    public struct QuestionParameter
    {
        public string Caption;
        public string MessageText;
        public string SecondMessageText;

        public string ButtonRightText;
        public string ButtonRightResult;
        public char ButtonRightResultChar;

        public string ButtonMiddleText;
        public string ButtonMiddleResult;
        public char ButtonMiddleResultChar;

        public string ButtonLeftText;
        public string ButtonLeftResult;
        public char ButtonLeftResultChar;

        public EIcon MessageIcon;

        public string DefaultDialogResult;

        public bool UseLargeButtons;
        public bool ShowRememberchk;
    }
}
