namespace MelsaRa.Shared.Lib.UI.Controls.Progress;

/// <summary>The order in which a <see cref="StackedBarControl"/> lays out its segments.</summary>
public enum ContainerSegmentDirection
{
    LeftToRight,
    RightToLeft,
}

/// <summary>The slant of a segment's stripes.</summary>
public enum StripeDirection
{
    /// <summary>Bottom left to top right ("/").</summary>
    Forward,
    /// <summary>Top left to bottom right ("\").</summary>
    Backward,
}

/// <summary>How a segment is drawn when the segments before it already fill the bar.</summary>
public enum RemainingSegmentRenderingMode
{
    /// <summary>Drawn as a thin sliver at the bar's end so that it stays visible.</summary>
    Show,
    /// <summary>Not drawn: only the part of it that fits in the bar is shown.</summary>
    Hide,
}
