using System;

namespace MelsaRa.SafeErase.Function.Core;

public class EraseProgressData
{
    /// <summary>
    /// Each stage has its own hex digit (Run 0x0000F, Enum 0x000F0, Erase 0x00F00), so a mask tests
    /// a whole stage. None is zero.
    /// </summary>
    [Flags]
    public enum ProcessingStep
    {
        None,
        RunStart = 0x00001,
        Run = 0x00002,
        RunComplete = 0x00004,
        EnumStart = 0x00010,
        Enum = 0x00020,
        EnumComplete = 0x00040,
        EraseStart = 0x00100,
        Erase = 0x00200,
        EraseComplete = 0x00400
    }

    /// <summary>Which free-space pass the progress belongs to.</summary>
    public enum FreeSpacePhase
    {
        /// <summary>
        /// Progress that does not come from a free-space pass uses None.
        /// </summary>
        None,

        ClusterTips,

        FreeSpace,

        FileSystemRecords
    }

    public Boolean IsStepChange { get; set; }
    public ProcessingStep ProcessStep { get; set; }

    /// <summary>The free-space phase of the progress, or None.</summary>
    public FreeSpacePhase Phase { get; set; }

    public Boolean IsItemDone { get; set; }
    public Int64 ItemDoneSize { get; set; }

    public Int64 TotalBytesErase { get; set; }
    public Int32 ItemCurrent { get; set; }
    public Int32 ItemTotal { get; set; }
    public Int32 PassCurrent { get; set; }
    public Int32 PassTotal { get; set; }

    /// <summary>
    /// The property is nullable but starts empty, so it is only null when a caller sets it so.
    /// </summary>
    public String? ItemName { get; set; } = String.Empty;
    public Int32 Progress { get; set; }
    public Boolean IsError { get; set; }
    public Int32 Win32Error { get; set; }

    /// <summary>When set on the final progress signal, tells the handler what the erase accomplished.</summary>
    public EraseOutcome Outcome { get; set; }

    /// <summary>Display name of the target a link points to.</summary>
    public String LinkTarget { get; set; } = String.Empty;
}
