namespace MelsaRa.Shared.Lib.Support
{
    /// <summary>
    /// Size figures of the volume holding a path; null where they could not be read.
    /// </summary>
    public class FileSystemProperties
    {
        /// <summary>The volume's capacity in bytes.</summary>
        public long? TotalBytes { get; set; }

        /// <summary>The bytes the current user may still write on the volume (quotas included).</summary>
        public long? FreeBytes { get; set; }
    }
}
