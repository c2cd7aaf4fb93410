/*
 * Carries one report row: an erased object's name, size and result string, stamped with the local
 * time when the args are built. Both constructors set IsSubTask to false; the first leaves DiskId
 * at -1 and the second takes it from the caller.
 */
using System;
using System.Diagnostics;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Orchestration;

[DebuggerDisplay(
    "Filename={ObjectName} Date,time={DateTime} Size={Size} IsSubTask={IsSubTask} Result={Result}")]
public class InsertItemsIntoReportEventArgs : EventArgs
{
    /// <summary>
    /// Sentinel that DiskId holds when no disk id was given.
    /// </summary>
    private const int DISKID_NOT_DEFINED = -1;

    private readonly DateTime _dt;
    private readonly bool _isSubTask;
    private readonly string _objectName;
    private readonly string? _result;
    private readonly long _size;
    private readonly int _diskId;

    public InsertItemsIntoReportEventArgs(string objectName, long size, string? result)
    {
        _objectName = objectName;
        _size = size;
        // Captured once, in local time, so DateTime stays fixed however late a handler reads it.
        _dt = DateTime.Now;
        _result = result;
        _isSubTask = false;
        _diskId = DISKID_NOT_DEFINED;
    }

    /// <summary>
    /// Same as the first constructor, except that the caller's disk id replaces the -1 sentinel.
    /// </summary>
    public InsertItemsIntoReportEventArgs(string objectName, long size, string? result, int diskId)
    {
        _objectName = objectName;
        _size = size;
        _dt = DateTime.Now;
        _result = result;
        _isSubTask = false;
        _diskId = diskId;
    }

    public DateTime DateTime => _dt;

    public bool IsSubTask => _isSubTask;

    public string ObjectName => _objectName;

    public int DiskId => _diskId;

    public string? Result => _result;

    public long Size => _size;

    /// <summary>
    /// True only for the root/target item: the parent item for which the execution was started.
    /// False for other folders, including subfolders, external/internet items and custom files.
    /// </summary>
    public bool IsTargetEntry { get; init; }
}
