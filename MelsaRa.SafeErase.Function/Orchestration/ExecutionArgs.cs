using System;
using System.Diagnostics;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Orchestration;

[DebuggerDisplay(
    "File System Object={NameOfFileSystemObject} ObjectName={ObjectName} Pass={Pass} Progress={ProgressInPercent}")
]
public class ExecutionEventArgs(BaseTask task) : EventArgs
{
    /// <summary>
    /// Sentinel kept in DiskId until a sender assigns the id of a physical disk.
    /// </summary>
    private const int DISKID_NOT_DEFINED = -1;

    public string? NameOfFileSystemObject { get; set; }

    public bool ExecutionFinished { get; set; }

    public string? DatagridViewLogRowMessage { get; set; }

    public bool SuppressFromLog { get; set; }

    public string? ErrMsg { get; set; }

    public bool IsWarning { get; set; }

    public string? Itemcount { get; set; }

    /// <summary>
    /// Gets or sets the name of the file or folder that gets erased.
    /// </summary>
    public string ObjectName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the current pass number.
    /// </summary>
    public string? Pass { get; set; }

    /// <summary>
    /// Gets or sets the progress in percent.
    /// </summary>
    public int ProgressInPercent { get; set; }

    /// <summary>
    /// Gets or sets the estimated remaining time for a task, including current active subtask.
    /// </summary>
    public string? RemainingTime { get; set; }

    /// <summary>
    /// Gets or sets the result of the current process (i.e. normal = true, abnormal = false).
    /// </summary>
    public bool Result { get; set; }

    /// <summary>
    /// Gets or sets the status of the task, as shown in the progress graph.
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// Gets or sets the total amount in bytes that has to be done for Pass 0.
    /// </summary>
    public long TotalBytesToDo { get; set; }

    /// <summary>
    /// Global id of the disk that the erase target resides on. Only relevant for "Erase disk per physical disk".
    /// </summary>
    public int DiskId { get; set; } = DISKID_NOT_DEFINED;

    /// <summary>
    /// Win32 error code (e.g. from MOVEFILE_DELAY_UNTIL_REBOOT). Zero when not applicable.
    /// </summary>
    public uint ErrorCode { get; set; }

    /// <summary>
    /// Gets the task object that is creating the event.
    /// </summary>
    public BaseTask Task { get; private set; } = task;
}
