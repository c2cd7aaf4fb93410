namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Describes a driver package in a servicing image.
/// Driver package information is re-enumerated after driver and package servicing operations.
/// </summary>
public sealed class DismDriverPackage
{
    /// <summary>
    /// Gets a value indicating whether the driver package is in box.
    /// </summary>
    public bool InBox { get; init; }

    /// <summary>
    /// Gets the catalog file associated with the driver package.
    /// </summary>
    public string? CatalogFile { get; init; }

    /// <summary>
    /// Gets the published driver package name in the image.
    /// </summary>
    public string PublishedName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the original file name of the driver package.
    /// </summary>
    public string OriginalFileName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the driver package version.
    /// </summary>
    public Version Version { get; init; } = new(0, 0, 0, 0);

    /// <summary>
    /// Gets the driver package class name.
    /// </summary>
    public string? ClassName { get; init; }

    /// <summary>
    /// Gets the driver package class GUID.
    /// </summary>
    public string? ClassGuid { get; init; }

    /// <summary>
    /// Gets the driver package class description.
    /// </summary>
    public string? ClassDescription { get; init; }

    /// <summary>
    /// Gets a value indicating whether the driver is boot critical.
    /// </summary>
    public bool BootCritical { get; init; }

    /// <summary>
    /// Gets the driver signature status.
    /// </summary>
    public DismDriverSignature Signature { get; init; }

    /// <summary>
    /// Gets the driver package provider name.
    /// </summary>
    public string? ProviderName { get; init; }

    /// <summary>
    /// Gets the driver package date.
    /// </summary>
    public DateTime Date { get; init; }
}
