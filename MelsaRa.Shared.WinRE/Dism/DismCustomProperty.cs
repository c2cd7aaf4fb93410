namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Describes a developer-specified custom property bundled with a DISM package.
/// </summary>
public sealed class DismCustomProperty
{
    /// <summary>
    /// Gets the name of the custom property.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Gets the value of the custom property.
    /// </summary>
    public string? Value { get; init; }

    /// <summary>
    /// Gets the path to the custom property file.
    /// </summary>
    public string? Path { get; init; }
}
