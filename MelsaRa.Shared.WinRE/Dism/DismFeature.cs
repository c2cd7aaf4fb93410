namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Describes a feature bundled in a DISM package.
/// </summary>
public sealed class DismFeature
{
    /// <summary>
    /// Gets the feature name.
    /// </summary>
    public string FeatureName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the feature state.
    /// </summary>
    public DismPackageFeatureState State { get; init; }
}
