using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Controls.Progress;

/// <summary>
/// A horizontal bar made of <see cref="StackedBarSegment"/>s placed one after another, each as wide as its
/// percentage of the bar; the rest of the bar shows the <see cref="Control.Background"/>.
/// </summary>
[ContentProperty(nameof(Segments))]
public class StackedBarControl : Control
{
    /// <summary>Width of a segment that no longer fits and is shown anyway.</summary>
    private const double SliverWidth = 3d;

    public static readonly DependencyProperty ContainerHorizontalAlignmentProperty =
        DependencyProperty.Register(nameof(ContainerHorizontalAlignment), typeof(HorizontalAlignment), typeof(StackedBarControl),
            new FrameworkPropertyMetadata(HorizontalAlignment.Left, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ContainerSegmentDirectionProperty =
        DependencyProperty.Register(nameof(ContainerSegmentDirection), typeof(ContainerSegmentDirection), typeof(StackedBarControl),
            new FrameworkPropertyMetadata(ContainerSegmentDirection.LeftToRight, FrameworkPropertyMetadataOptions.AffectsRender));

    static StackedBarControl()
    {
        BackgroundProperty.OverrideMetadata(typeof(StackedBarControl),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)), FrameworkPropertyMetadataOptions.AffectsRender));
        HeightProperty.OverrideMetadata(typeof(StackedBarControl), new FrameworkPropertyMetadata(12d));
    }

    public StackedBarControl()
    {
        var segments = new ObservableCollection<StackedBarSegment>();
        segments.CollectionChanged += OnSegmentsChanged;
        Segments = segments;
    }

    public ObservableCollection<StackedBarSegment> Segments { get; }

    /// <summary>Where the segments sit in the bar when together they are narrower than it.</summary>
    public HorizontalAlignment ContainerHorizontalAlignment
    {
        get => (HorizontalAlignment)GetValue(ContainerHorizontalAlignmentProperty);
        set => SetValue(ContainerHorizontalAlignmentProperty, value);
    }

    public ContainerSegmentDirection ContainerSegmentDirection
    {
        get => (ContainerSegmentDirection)GetValue(ContainerSegmentDirectionProperty);
        set => SetValue(ContainerSegmentDirectionProperty, value);
    }

    private void OnSegmentsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (StackedBarSegment old in e.OldItems ?? Array.Empty<StackedBarSegment>())
        {
            old.Owner = null;
        }
        foreach (StackedBarSegment added in e.NewItems ?? Array.Empty<StackedBarSegment>())
        {
            added.Owner = this;
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth;
        double height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var bar = new Rect(0, 0, width, height);
        dc.DrawRectangle(Background, null, bar);
        dc.PushClip(new RectangleGeometry(bar));

        double total = Math.Min(width, Segments.Sum(s => Math.Max(0d, s.Value)) / 100d * width);
        double start = ContainerHorizontalAlignment switch
        {
            HorizontalAlignment.Right => width - total,
            HorizontalAlignment.Center => (width - total) / 2,
            _ => 0d,
        };

        double offset = 0;
        foreach (var segment in Segments)
        {
            double segmentWidth = Math.Max(0d, segment.Value) / 100d * width;
            if (segmentWidth <= 0)
            {
                continue;
            }

            if (offset >= width)
            {
                if (segment.RemainingSegmentRenderingMode == RemainingSegmentRenderingMode.Hide)
                {
                    continue;
                }
                offset = width - SliverWidth;
                segmentWidth = SliverWidth;
            }

            double visible = Math.Min(segmentWidth, width - offset);
            double x = ContainerSegmentDirection == ContainerSegmentDirection.LeftToRight
                ? start + offset
                : start + total - offset - visible;
            DrawSegment(dc, segment, new Rect(x, 0, visible, height));
            offset += segmentWidth;
        }

        dc.Pop();
    }

    private static void DrawSegment(DrawingContext dc, StackedBarSegment segment, Rect rect)
    {
        if (segment.Brush != null)
        {
            dc.DrawRectangle(segment.Brush, null, rect);
        }

        if (segment.Foreground == null || segment.StripeSpacing <= 0)
        {
            return;
        }

        var pen = new Pen(segment.Foreground, segment.StripeStrokeThickness);
        dc.PushClip(new RectangleGeometry(rect));
        double h = rect.Height;
        for (double x = rect.Left - h; x < rect.Right + h; x += segment.StripeSpacing)
        {
            if (segment.StripeDirection == StripeDirection.Forward)
            {
                dc.DrawLine(pen, new Point(x, rect.Bottom), new Point(x + h, rect.Top));
            }
            else
            {
                dc.DrawLine(pen, new Point(x, rect.Top), new Point(x + h, rect.Bottom));
            }
        }
        dc.Pop();
    }
}
