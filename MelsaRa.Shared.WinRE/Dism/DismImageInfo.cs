namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Information about a Windows image in an image file.
/// </summary>
public sealed class DismImageInfo
{
    /// <summary>
    /// Gets the image type.
    /// </summary>
    public DismImageType ImageType { get; init; }

    /// <summary>
    /// Gets the one-based index of the image within the image file.
    /// </summary>
    public int ImageIndex { get; init; }

    /// <summary>
    /// Gets the name of the image.
    /// </summary>
    public string? ImageName { get; init; }

    /// <summary>
    /// Gets the image description.
    /// </summary>
    /// <remarks>
    /// If the image is being managed by an ImageX-compatible application, this parameter is used as the image description.
    /// </remarks>
    public string? ImageDescription { get; init; }

    /// <summary>
    /// Gets the size, in bytes, of the image.
    /// </summary>
    /// <remarks>
    /// This value is the size of the image only and does not reflect the total size required to store the image in the file system.
    /// </remarks>
    public ulong ImageSize { get; init; }

    /// <summary>
    /// Gets the supported processor architecture of the image file.
    /// </summary>
    public DismProcessorArchitecture Architecture { get; init; }

    /// <summary>
    /// Gets the name of the operating system in the image file.
    /// </summary>
    /// <example>Microsoft Windows 10 Pro</example>
    public string? ProductName { get; init; }

    /// <summary>
    /// Gets a string specifying the edition ID corresponding to the operating system in the image.
    /// </summary>
    /// <example>Professional</example>
    public string? EditionId { get; init; }

    /// <summary>
    /// Gets a value specifying the type of image in the image file.
    /// </summary>
    public string? InstallationType { get; init; }

    /// <summary>
    /// Gets the hardware abstraction layer (HAL) of the image file.
    /// </summary>
    /// <example>Acpiapic</example>
    public string? Hal { get; init; }

    /// <summary>
    /// Gets a value specifying the configured product.
    /// </summary>
    /// <example>WinNT</example>
    public string? ProductType { get; init; }

    /// <summary>
    /// Gets a value specifying the installed product suites.
    /// </summary>
    /// <example>Terminal Server</example>
    public string? ProductSuite { get; init; }

    /// <summary>
    /// Gets the build number of the operating system's service pack, if a service pack is installed.
    /// </summary>
    /// <example>8528</example>
    public int SpBuild { get; init; }

    /// <summary>
    /// Gets the installed service pack level, if a service pack is installed.
    /// </summary>
    /// <example>1</example>
    public int SpLevel { get; init; }

    /// <summary>
    /// Gets a value specifying whether the image file can be started directly.
    /// </summary>
    public DismImageBootable Bootable { get; init; }

    /// <summary>
    /// Gets the path to the system root directory where the image's operating system is installed.
    /// </summary>
    /// <example>\Windows</example>
    public string? SystemRoot { get; init; }

    /// <summary>
    /// Gets the index of the default language installed in the image file.
    /// </summary>
    public int DefaultLanguageIndex { get; init; }

    /// <summary>
    /// Gets an array containing the languages installed in the image file.
    /// </summary>
    public IReadOnlyList<string> Languages { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets information about customized WIM information.
    /// </summary>
    public DismWimCustomizedInfo? CustomizedInfo { get; init; }

    /// <summary>
    /// Gets the version of the operating system installed in the image file.
    /// </summary>
    /// <example>10.0.2</example>
    public Version ProductVersion { get; init; } = new(0, 0);
}
