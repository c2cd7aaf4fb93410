using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Records;

namespace MelsaRa.SafeErase.CLI;

/// <summary>
/// The erasure record of a command run through the agent.
/// </summary>
internal static class CliErasureRecord
{
    /// <summary>The start of the record: the method, the kind of job of the command, and the operator (may be null).</summary>
    public static ErasureRecordStart Start(string command, EraseMethod method, ReportOperatorDetails operatorDetails)
    {
        return new ErasureRecordStart
        {
            SelectedMethod = method,
            JobType = command switch
            {
                "wipe-disk" => RecordJobType.DriveErase,
                // a disk task with partition targets, as ErasureRecordContext.GetJobType gives it
                "wipe-region" or "wipe-partition" => RecordJobType.Mixed,
                "wipe-freespace" => RecordJobType.FreeSpaceErase,
                _ => RecordJobType.FileErase,
            },
            Operator = operatorDetails,
        };
    }

    /// <summary>The record's status for the exit code of the command.</summary>
    public static RecordStatus StatusOf(int exitCode)
    {
        return exitCode switch
        {
            0 => RecordStatus.Success,
            6 => RecordStatus.Warning,
            5 or 130 => RecordStatus.Aborted,
            _ => RecordStatus.Error,
        };
    }
}
