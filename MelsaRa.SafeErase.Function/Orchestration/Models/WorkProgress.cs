/*
 * Pairs a work state with, optionally, the task it concerns and that task's error count when it
 * finished; the one-argument constructor leaves Task null and the count at zero.
 */
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Orchestration.Models;

internal class WorkProgress
{
    internal WorkProgress(WorkState progressState)
    {
        ProgressState = progressState;
    }

    internal WorkProgress(BaseTask progressTask, WorkState progressState)
    {
        Task = progressTask;
        ProgressState = progressState;
    }

    internal WorkProgress(BaseTask progressTask, WorkState progressState, int errorCountWhenFinished)
    {
        Task = progressTask;
        ProgressState = progressState;
        ErrorCountWhenFinished = errorCountWhenFinished;
    }

    internal BaseTask? Task { get; set; }

    internal int ErrorCountWhenFinished { get; set; }

    internal WorkState ProgressState { get; set; }
}
