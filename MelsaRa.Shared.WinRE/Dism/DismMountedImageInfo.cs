namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Information about a mounted image.
/// </summary>
public sealed class DismMountedImageInfo
{
    /// <summary>
    /// Gets the directory on the host computer where the image is mounted to.
    /// </summary>
    /// <example>C:\Offline</example>
    public string MountPath { get; init; } = string.Empty;

    /// <summary>
    /// Gets the path to the image file.
    /// </summary>
    /// <example>C:\Images\Install.wim</example>
    public string ImageFilePath { get; init; } = string.Empty;

    /// <summary>
    /// Gets the one-based index of the image within the mounted image file.
    /// </summary>
    public int ImageIndex { get; init; }

    /// <summary>
    /// Gets the mode the image is mounted in.
    /// </summary>
    public DismMountMode MountMode { get; init; }

    /// <summary>
    /// Gets the status of the image.
    /// </summary>
    public DismMountStatus MountStatus { get; init; }
}
