using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Function.Agent.Models;

/// <summary>
/// This is the mutable payload carried by ProgressEventArgs. Every member has a default, so a
/// producer sets only what its step reports.
/// </summary>
public class ProgressUpdate
{
    public string RequestId { get; set; } = string.Empty;

    public string OperationType { get; set; } = string.Empty;

    public double PercentComplete { get; set; }

    public int PassCurrent { get; set; }

    public int PassTotal { get; set; }

    public long BytesProcessed { get; set; }

    public string? CurrentFile { get; set; }

    public int CurrentItem { get; set; }

    public int TotalItems { get; set; }

    public bool IsError { get; set; }

    public int Win32Error { get; set; }

    public bool IsItemDone { get; set; }

    /// <summary>
    /// When left unset, Outcome holds the zero value of EraseOutcome.
    /// </summary>
    public EraseOutcome Outcome { get; set; }

    public string? LinkTarget { get; set; }

    /// <summary>
    /// DiskId and RegionId default to 0, so a receiver cannot tell an unset id from id 0.
    /// </summary>
    public int DiskId { get; set; } = 0;

    public int RegionId { get; set; } = 0;

    /// <summary>
    /// 0 phase 1; 1 check size; 2 close; 3 find free cluster; 4 mapping free cluster; 5 delete free cluster; 6 phase 2; 7 find free fs; 8 write to file; 9 close
    /// 10 phase 3; 11 find free cluster agian; 12 find free fs again; 13 lock, 14 lock, 15 find free cluster; 16 find free fs; 17 delete free cluster; 18 delete free fs; 19 unlock
    /// </summary>
    public int ProcessStep { get; set; } = 0;

    public long FreeClusterTotalBytesErase { get; set; } = 0;

    public long FreeFSTotalBytesErase { get; set; } = 0;

    public long SectorCurrent { get; set; }

    public long SectorTotal { get; set; }

    /// <summary>
    /// True when This is the final ProcessProgress&lt;int&gt; 'ping mark' of erasing, an obvious sign of an OK conclusion e.g. 100% progress.
    /// If it dont't come when stopped, it usually means the stops is caused by the disconnection  
    /// </summary>
    public bool Done { get; set; }

    public DiskFormatResult? Format { get; set; }

    public bool IsStepChange { get; set; } = false;
}
