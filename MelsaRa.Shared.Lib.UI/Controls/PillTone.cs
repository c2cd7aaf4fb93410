namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>The colour family of a <see cref="StatusPill"/> (and of the tags drawn like one).</summary>
public enum PillTone
{
    Neutral,
    Success,
    Info,
    Warning,
    Positive,
    Critical,
}
