namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Information about a customized Windows image.
/// </summary>
public sealed class DismWimCustomizedInfo
{
    /// <summary>
    /// Internal, so only this assembly creates instances. All properties are get-only, so the
    /// values are fixed after construction. Size and both counts are unsigned and can never be
    /// negative.
    /// </summary>
    internal DismWimCustomizedInfo(uint size, uint directoryCount, uint fileCount, DateTime createdTime, DateTime modifiedTime)
    {
        Size = size;
        DirectoryCount = directoryCount;
        FileCount = fileCount;
        CreatedTime = createdTime;
        ModifiedTime = modifiedTime;
    }

    /// <summary>
    /// Gets the size of the customized information in bytes.
    /// </summary>
    public uint Size { get; }

    /// <summary>
    /// Gets the number of customized directories.
    /// </summary>
    public uint DirectoryCount { get; }

    /// <summary>
    /// Gets the number of customized files.
    /// </summary>
    public uint FileCount { get; }

    /// <summary>
    /// Gets the time the customized information was created.
    /// </summary>
    public DateTime CreatedTime { get; }

    /// <summary>
    /// Gets the time the customized information was last modified.
    /// </summary>
    public DateTime ModifiedTime { get; }
}
