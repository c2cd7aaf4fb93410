namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>A volume as the drive inventory finds it on a partition.</summary>
    public class VolumeInfo
    {
        public string VolumePath { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string FileSystemType { get; set; } = string.Empty;
        public string VolumeSerialNumber { get; set; } = string.Empty;
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public long StartingOffset { get; set; }
        public uint BytesPerSector { get; set; }
        public uint SectorsPerCluster { get; set; }
        public long TotalClusters { get; set; }
        public long FreeClusters { get; set; }
    }
}
