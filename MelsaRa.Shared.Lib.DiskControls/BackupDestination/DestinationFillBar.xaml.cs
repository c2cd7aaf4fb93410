/*
 * Lays out the track, used, backups, free, estimated and missing parts inside BarRoot from four
 * percentage properties and the control's current width. Any property change or size change reruns
 * UpdateBars, which turns percentages into pixel widths and left margins on one shared scale. That
 * scale widens beyond the track when the estimate does not fit, so the missing part can be drawn
 * past the track's end.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Single-bar capacity visualization that overlays backup usage and the expected size of an
/// incoming backup onto the volume's fill. Building blocks &lt;= 100% (the volume's own
/// capacity); the missing &gt; 100% block is appended to the right of the track and extends
/// the bar's reserved span. All percentages are measured against the volume (100%).
/// </summary>
public partial class DestinationFillBar : UserControl
{
    /// <summary>
    /// Each of the four properties uses the same callback, so changing any one of them recomputes
    /// the whole layout.
    /// </summary>
    public static readonly DependencyProperty TotalPercentageProperty =
        DependencyProperty.Register(
            nameof(TotalPercentage),
            typeof(double),
            typeof(DestinationFillBar),
            new PropertyMetadata(0.0, OnPercentageChanged));

    public static readonly DependencyProperty BackupsPercentageProperty =
        DependencyProperty.Register(
            nameof(BackupsPercentage),
            typeof(double),
            typeof(DestinationFillBar),
            new PropertyMetadata(0.0, OnPercentageChanged));

    public static readonly DependencyProperty EstimatedBackupSizePercentageProperty =
        DependencyProperty.Register(
            nameof(EstimatedBackupSizePercentage),
            typeof(double),
            typeof(DestinationFillBar),
            new PropertyMetadata(0.0, OnPercentageChanged));

    public static readonly DependencyProperty ShowFreeSpaceProperty =
        DependencyProperty.Register(
            nameof(ShowFreeSpace),
            typeof(bool),
            typeof(DestinationFillBar),
            new PropertyMetadata(false, OnPercentageChanged));

    public DestinationFillBar()
    {
        InitializeComponent();
    }

    public double TotalPercentage
    {
        get => (double)this.GetValue(TotalPercentageProperty);
        set => this.SetValue(TotalPercentageProperty, value);
    }

    public double BackupsPercentage
    {
        get => (double)this.GetValue(BackupsPercentageProperty);
        set => this.SetValue(BackupsPercentageProperty, value);
    }

    public double EstimatedBackupSizePercentage
    {
        get => (double)this.GetValue(EstimatedBackupSizePercentageProperty);
        set => this.SetValue(EstimatedBackupSizePercentageProperty, value);
    }

    public bool ShowFreeSpace
    {
        get => (bool)this.GetValue(ShowFreeSpaceProperty);
        set => this.SetValue(ShowFreeSpaceProperty, value);
    }

    private static void OnPercentageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DestinationFillBar bar)
        {
            bar.UpdateBars();
        }
    }

    /// <summary>
    /// Pixel widths depend on ActualWidth, so every resize needs a new layout.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        this.UpdateBars();
    }

    private void UpdateBars()
    {
        // Property callbacks can fire before the named parts exist or before layout has given the
        // bar a width; those calls are skipped, and a later size change redraws the bar.
        if (BarRoot is null)
        {
            return;
        }

        double width = BarRoot.ActualWidth;
        if (width<= 0)
        {
            return;
        }

        // Used and backup shares are clamped to 0–100, and backups can never exceed used. The
        // estimate is only floored at zero, because it may exceed the free space.
        double total = Clamp(this.TotalPercentage);
        double backups = Clamp(this.BackupsPercentage);
        if (backups> total)
        {
            backups = total;
        }

        double estimated = this.EstimatedBackupSizePercentage;
        if (estimated <0)
        {
            estimated = 0;
        }

        double freeCapacity = 100 - total;
        if (freeCapacity <0)
        {
            freeCapacity = 0;
        }

        // The estimate is split into the part that fits the free space and the part that overflows
        // it.
        double estimatedInCapacity = Math.Min(estimated, freeCapacity);
        double missing = Math.Max(0, estimated - freeCapacity);

        // For example, with total 80, estimate 40 and width 240: free is 20, 20 fits, 20 is
        // missing and scaleMax is 120. The track is then 200 px and used is 160 px; the estimate
        // is 40 px wide at 160, and the missing part is 40 px wide at 200.
        double scaleMax = Math.Max(100, total + estimated);
        double Px(double percentOfCapacity) => width * percentOfCapacity / scaleMax;

        PART_Track.Width = Px(100);
        PART_Used.Width = Px(total);
        PART_Backups.Width = Px(backups);

        // Free space is drawn only when ShowFreeSpace is true, and it starts after the part of the
        // estimate that fits.
        double free = this.ShowFreeSpace ? Math.Max(0, freeCapacity - estimatedInCapacity) : 0;
        PART_Free.Width = Px(free);
        PART_Free.Margin = new Thickness(Px(total + estimatedInCapacity), 0, 0, 0);

        PART_Estimated.Width = Px(estimatedInCapacity);
        PART_Estimated.Margin = new Thickness(Px(total), 0, 0, 0);

        PART_Missing.Width = Px(missing);
        // The missing block always starts where the 100% track ends.
        PART_Missing.Margin = new Thickness(Px(100), 0, 0, 0);
    }

    private static double Clamp(double value)
    {
        if (value <0)
        {
            return 0;
        }

        if (value> 100)
        {
            return 100;
        }

        return value;
    }
}
