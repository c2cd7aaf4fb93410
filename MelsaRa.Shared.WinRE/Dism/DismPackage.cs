namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Describes a package in a servicing image.
/// </summary>
public sealed class DismPackage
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
}
