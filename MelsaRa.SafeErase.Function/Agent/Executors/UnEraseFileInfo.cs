namespace MelsaRa.SafeErase.Function.Agent.Executors;

/// <summary>
/// Represents a deleted file, simply exists between EAL and UI.
/// </summary>
public class UnEraseFileInfo
{
    /// <summary>
    /// Gets or sets the path of the deleted file or directory under the scanned root, no drive letter.
    /// </summary>
    public string FullPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the size of the deleted file in bytes.
    /// </summary>
    public ulong Size { get; set; }

    /// <summary>
    /// Gets or sets the last modification timestamp of the deleted file as a Windows file time.
    /// </summary>
    public ulong WriteTime { get; set; }

    /// <summary>
    /// Indicates whether the entry is a directory.
    /// </summary>
    public bool IsDirectory { get; set; }

    /// <summary>
    /// Indicates whether the entry is marked as deleted.
    /// </summary>
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Each entry ends in an underscore, so a segment must start with the whole string; ".oose_mft"
    /// alone does not match.
    /// </summary>
    private static readonly string[] OoseInternalPrefixes =
    {
        ".oose_fsrecords_",
        ".oose_mft_",
        ".oose_lock_"
    };

    /// <summary>
    /// Returns true if the given path refers to a file created internally by OOSE
    /// rather than one from the user's disk.
    /// </summary>
    public static bool IsOoseInternalFile(string? fullPath)
    {
        // A null or empty path counts as a user file, not an internal one.
        if (string.IsNullOrEmpty(fullPath))
            return false;

        // Match on any path segment, not just the last. Comparison is case-insensitive.
        foreach (var segment in fullPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var prefix in OoseInternalPrefixes)
            {
                // Ordinal comparison, so no culture rules apply. For example,
                // "logs/.OOSE_Lock_7/a.txt" returns true because its middle segment matches.
                if (segment.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        // This is also reached for a path made only of separators, since RemoveEmptyEntries leaves
        // no segments.
        return false;
    }
}
