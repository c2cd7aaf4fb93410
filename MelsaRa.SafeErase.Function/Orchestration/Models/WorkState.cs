namespace MelsaRa.SafeErase.Function.Orchestration.Models;

/// <summary>
/// The state a run of the Controller reports with its progress.
/// </summary>
public enum WorkState
{
    WorkStarted,
    NewTask,
    CalculatingObjects,
    CalculatingTimeStarted,
    CalculatingTime,
    CalculatingTimeFinished,
    CancellationPending,
    TaskFinished,
    ObjectsAreMissing
}
