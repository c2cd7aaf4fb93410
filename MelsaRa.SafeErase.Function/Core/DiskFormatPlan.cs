/*
 * Pairs a partition style with a filesystem name; any style other than Gpt is named MBR.
 */
namespace MelsaRa.SafeErase.Function.Core
{
    public sealed record DiskFormatPlan(DiskPartitionStyle PartitionStyle, string FileSystem)
    {
        public string PartitionStyleName => this.PartitionStyle == DiskPartitionStyle.Gpt ? "GPT" : "MBR";
    }
}
