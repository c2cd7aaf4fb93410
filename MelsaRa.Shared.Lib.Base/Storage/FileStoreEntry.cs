namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// A file or a directory of a <see cref="IFileStore"/>, with its path relative to the store root.
    /// </summary>
    public sealed record FileStoreEntry(string RelativePath, bool IsDirectory, long Length, DateTime LastWriteTimeUtc)
    {
        /// <summary>The entity tag the service reported, when it reported one.</summary>
        public string? ETag { get; init; }

        /// <summary>The S3 storage class of the object.</summary>
        public string? StorageClass { get; init; }

        /// <summary>The S3 archive status (Intelligent-Tiering archive tiers).</summary>
        public string? ArchiveStatus { get; init; }

        /// <summary>True while a restore of an archived object is running; null when unknown.</summary>
        public bool? RestoreInProgress { get; init; }

        /// <summary>Until when a restored copy of an archived object is kept.</summary>
        public DateTime? RestoredUntilUtc { get; init; }
    }
}
