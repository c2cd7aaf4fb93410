namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>The partition style a disk is initialised with (MSFT_Disk.PartitionStyle; 0 is a raw disk).</summary>
    public enum DiskPartitionStyle
    {
        Mbr = 1,
        Gpt = 2
    }

    /// <summary>What the formatting after an erase came to; None when nothing was formatted.</summary>
    public enum DiskFormatOutcome
    {
        None,
        Formatted,
        Failed
    }
}
