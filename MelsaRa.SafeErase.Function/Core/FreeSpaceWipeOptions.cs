namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>What an erase of the free space of a volume overwrites.</summary>
    public class FreeSpaceWipeOptions
    {
        /// <summary>The unused ends of the last clusters of the files.</summary>
        public bool WipeClusterTips { get; set; }

        /// <summary>The unused records of the file system (MFT records, directory entries).</summary>
        public bool WipeFileSystemRecords { get; set; }

        /// <summary>The free clusters.</summary>
        public bool WipeFreeSpace { get; set; }
    }
}
