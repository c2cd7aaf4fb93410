namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Describes a package in a Windows image.
/// </summary>
public sealed class DismPackageInfo
{
    /// <summary>
    /// Gets the package name.
    /// </summary>
    public string PackageName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the package state.
    /// </summary>
    public DismPackageFeatureState PackageState { get; init; }

    /// <summary>
    /// Gets the package release type.
    /// </summary>
    public DismReleaseType ReleaseType { get; init; }

    /// <summary>
    /// Gets the package install time.
    /// </summary>
    public DateTime InstallTime { get; init; }

    /// <summary>
    /// Gets a value indicating whether the package is applicable.
    /// </summary>
    public bool Applicable { get; init; }

    /// <summary>
    /// Gets the package copyright.
    /// </summary>
    public string? Copyright { get; init; }

    /// <summary>
    /// Gets the package publisher company.
    /// </summary>
    public string? Company { get; init; }

    /// <summary>
    /// Gets the package creation time.
    /// </summary>
    public DateTime CreationTime { get; init; }

    /// <summary>
    /// Gets the optional friendly display name of the package.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// Gets a description of the package.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Gets the package installation client information.
    /// </summary>
    public string? InstallClient { get; init; }

    /// <summary>
    /// Gets the package installation package name.
    /// </summary>
    public string? InstallPackageName { get; init; }

    /// <summary>
    /// Gets the package last update time.
    /// </summary>
    public DateTime LastUpdateTime { get; init; }

    /// <summary>
    /// Gets the product name.
    /// </summary>
    public string? ProductName { get; init; }

    /// <summary>
    /// Gets the product version.
    /// </summary>
    public string? ProductVersion { get; init; }

    /// <summary>
    /// Gets a value indicating whether a restart is required to complete installation.
    /// </summary>
    public DismRestartType RestartRequired { get; init; }

    /// <summary>
    /// Gets the fully offline installable state of the package.
    /// </summary>
    public DismFullyOfflineInstallableType FullyOffline { get; init; }

    /// <summary>
    /// Gets support information, for example a URL or name and email address.
    /// </summary>
    public string? SupportInformation { get; init; }

    /// <summary>
    /// Gets the optional capability identifier, for example <c>Language.Basic~~~en-ca~0.0.1.0</c>.
    /// </summary>
    public string? CapabilityId { get; init; }

    /// <summary>
    /// Gets the custom properties of the package.
    /// </summary>
    public IReadOnlyList<DismCustomProperty> CustomProperties { get; init; } = Array.Empty<DismCustomProperty>();

    /// <summary>
    /// Gets the features of the package.
    /// </summary>
    public IReadOnlyList<DismFeature> Features { get; init; } = Array.Empty<DismFeature>();

    /// <summary>
    /// Gets a value indicating whether extended information is available.
    /// </summary>
    public bool HasExtendedInfo { get; init; }
}
