using System.Windows;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Controls.Progress;

/// <summary>
/// One segment of a <see cref="StackedBarControl"/>: <see cref="Value"/> percent of the bar, filled with
/// <see cref="Brush"/> and, when <see cref="Foreground"/> is set, striped with it.
/// </summary>
public class StackedBarSegment : DependencyObject
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(StackedBarSegment), new PropertyMetadata(0d, OnChanged));

    public static readonly DependencyProperty BrushProperty =
        DependencyProperty.Register(nameof(Brush), typeof(Brush), typeof(StackedBarSegment), new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(StackedBarSegment), new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty StripeSpacingProperty =
        DependencyProperty.Register(nameof(StripeSpacing), typeof(double), typeof(StackedBarSegment), new PropertyMetadata(8d, OnChanged));

    public static readonly DependencyProperty StripeStrokeThicknessProperty =
        DependencyProperty.Register(nameof(StripeStrokeThickness), typeof(double), typeof(StackedBarSegment), new PropertyMetadata(1d, OnChanged));

    public static readonly DependencyProperty StripeDirectionProperty =
        DependencyProperty.Register(nameof(StripeDirection), typeof(StripeDirection), typeof(StackedBarSegment), new PropertyMetadata(StripeDirection.Forward, OnChanged));

    public static readonly DependencyProperty RemainingSegmentRenderingModeProperty =
        DependencyProperty.Register(nameof(RemainingSegmentRenderingMode), typeof(RemainingSegmentRenderingMode), typeof(StackedBarSegment),
            new PropertyMetadata(RemainingSegmentRenderingMode.Show, OnChanged));

    /// <summary>The bar drawing this segment; set when the segment is added to it.</summary>
    internal StackedBarControl? Owner { get; set; }

    /// <summary>Width in percent of the bar.</summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Brush? Brush
    {
        get => (Brush?)GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }

    /// <summary>The stripe colour; no stripes when null.</summary>
    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public double StripeSpacing
    {
        get => (double)GetValue(StripeSpacingProperty);
        set => SetValue(StripeSpacingProperty, value);
    }

    public double StripeStrokeThickness
    {
        get => (double)GetValue(StripeStrokeThicknessProperty);
        set => SetValue(StripeStrokeThicknessProperty, value);
    }

    public StripeDirection StripeDirection
    {
        get => (StripeDirection)GetValue(StripeDirectionProperty);
        set => SetValue(StripeDirectionProperty, value);
    }

    public RemainingSegmentRenderingMode RemainingSegmentRenderingMode
    {
        get => (RemainingSegmentRenderingMode)GetValue(RemainingSegmentRenderingModeProperty);
        set => SetValue(RemainingSegmentRenderingModeProperty, value);
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((StackedBarSegment)d).Owner?.InvalidateVisual();
    }
}
