using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles
{
    /// <summary>
    /// A user-friendly timeline of versions: recent points listed individually,
    /// then progressively bucketed older periods (Yesterday, Day of week, Last
    /// week, Earlier). Picking a period shows its points; picking a point reports
    /// the resolve stamp for that version.
    /// </summary>
    public partial class RestoreTimelineControl : UserControl
    {
        public RestoreTimelineControl()
        {
            InitializeComponent();
        }

        private PeriodGroup _selectedPeriod;
        private TimePoint _selectedPoint;
        private List<PeriodGroup> _periods = new List<PeriodGroup>();

        public static readonly DependencyProperty ShowCardChromeProperty =
            DependencyProperty.Register(
                nameof(ShowCardChrome),
                typeof(bool),
                typeof(RestoreTimelineControl),
                new PropertyMetadata(true, OnShowCardChromeChanged));

        /// <summary>When false the control paints no card background or padding so the host supplies them.</summary>
        public bool ShowCardChrome
        {
            get => (bool)GetValue(ShowCardChromeProperty);
            set => SetValue(ShowCardChromeProperty, value);
        }

        private static void OnShowCardChromeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RestoreTimelineControl ctl) return;
            if ((bool)e.NewValue)
            {
                // Clearing restores the card's style values.
                ctl.RootCard.ClearValue(Control.BackgroundProperty);
                ctl.RootCard.ClearValue(Border.BorderThicknessProperty);
                ctl.RootCard.ClearValue(Border.PaddingProperty);
            }
            else
            {
                ctl.RootCard.Background = null;
                ctl.RootCard.BorderThickness = new Thickness(0);
                ctl.RootCard.Padding = new Thickness(0);
            }
        }

        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(
                nameof(IsCompact),
                typeof(bool),
                typeof(RestoreTimelineControl),
                new PropertyMetadata(false, OnIsCompactChanged));

        /// <summary>
        /// Sidebar layout: the label stack sits beside the period and point rows
        /// instead of spanning the top of the card, and the As of strip is hidden
        /// (the host shows the timestamp itself).
        /// </summary>
        public bool IsCompact
        {
            get => (bool)GetValue(IsCompactProperty);
            set => SetValue(IsCompactProperty, value);
        }

        private static void OnIsCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RestoreTimelineControl ctl) ctl.UpdateCompactLayout();
        }

        private void UpdateCompactLayout()
        {
            if (IsCompact)
            {
                // Span all three rows, anchored to the panel's middle, so the labels
                // centre on the period and point rows.
                Grid.SetRow(CaptionPanel, 1);
                Grid.SetRowSpan(CaptionPanel, 3);
                Grid.SetColumnSpan(CaptionPanel, 1);
                CaptionPanel.VerticalAlignment = VerticalAlignment.Center;
                CaptionPanel.Margin = new Thickness(0, 0, 14, 8);
                AsOfText.Visibility = Visibility.Collapsed;
            }
            else
            {
                Grid.SetRow(CaptionPanel, 0);
                Grid.SetRowSpan(CaptionPanel, 1);
                Grid.SetColumnSpan(CaptionPanel, 2);
                CaptionPanel.VerticalAlignment = VerticalAlignment.Top;
                CaptionPanel.Margin = new Thickness(0);
                AsOfText.Visibility = Visibility.Visible;
            }
            UpdatePeriodRow();
        }

        private void UpdatePeriodRow()
        {
            // Compact layout with a single period (e.g. just Today): the period column is
            // redundant, so the period cell and divider line are collapsed and the
            // caption becomes the period name.
            bool collapse = IsCompact && _periods.Count == 1;
            PeriodsHost.Visibility = collapse ? Visibility.Collapsed : Visibility.Visible;
            PeriodDivider.Visibility = collapse ? Visibility.Collapsed : Visibility.Visible;
            TitleText.Text = collapse ? _periods[0].Label : Properties.Resources.RestoreTimeline_Title;
        }

        /// <summary>
        /// Set the timeline from per-backup version stamps (newest last in time order
        /// irrelevant). Buckets recent versions into Today/Yesterday/weekday/… periods
        /// and older ones into Last week / Earlier.
        /// </summary>
        public void SetPoints(IReadOnlyList<DateTime> stamps, DateTime latestContentTime, DateTime firstBackupTime)
        {
            var sorted = (stamps ?? new List<DateTime>()).Distinct().OrderBy(d => d).ToList();

            var allPoints = new List<TimePoint>();

            if (sorted.Count == 0)
            {
                // Unknown / empty chain: fall back to a single current point at the
                // chain's newest content time so the control is still usable.
                var when = latestContentTime == DateTime.MinValue ? DateTime.Now : latestContentTime;
                allPoints.Add(new TimePoint { ResolveStamp = LatestResolveStamp, DisplayTime = when, IsCurrent = true, Label = PointLabel(when) });
            }
            else
            {
                int count = sorted.Count;

                // The newest snapshot is the current point; it resolves against
                // LatestResolveStamp.
                var newest = sorted[count - 1];
                allPoints.Add(new TimePoint { ResolveStamp = LatestResolveStamp, DisplayTime = newest, IsCurrent = true, Label = PointLabel(newest) });

                // Every other distinct snapshot stamp is its own selectable point,
                // newest first. Bucketing into days/weeks still governs the period
                // column; the per-version entries live in the point list.
                for (int i = count - 2; i >= 0; i--)
                    allPoints.Add(new TimePoint { ResolveStamp = sorted[i], DisplayTime = sorted[i], Label = PointLabel(sorted[i]) });

                // Oldest point resolves just before the first snapshot. It shows the
                // first backup's time when that is known, otherwise a date-only label.
                bool hasFirstTime = firstBackupTime > new DateTime(2000, 1, 1) && firstBackupTime < sorted[0];

                allPoints.Add(new TimePoint
                {
                    ResolveStamp = sorted[0].AddTicks(-1),
                    DisplayTime = hasFirstTime ? firstBackupTime : sorted[0],
                    IsOldest = true,
                    OldestWithoutTime = !hasFirstTime,
                    Label = hasFirstTime ? PointLabel(firstBackupTime) : Properties.Resources.RestoreTimeline_Oldest
                });
            }

            BuildPeriods(allPoints);

            var current = _periods.FirstOrDefault();
            SelectPeriodInternal(current);
            SelectPointInternal(current?.Points.FirstOrDefault(), raise: false);
        }

        /// <summary>
        /// Set the timeline from explicit points. Periods are bucketed from DisplayTime.
        /// </summary>
        public void SetPoints(IReadOnlyList<TimePoint> points)
        {
            var all = (points ?? new List<TimePoint>()).OrderByDescending(p => p.DisplayTime).ToList();
            foreach (var p in all)
                if (string.IsNullOrEmpty(p.Label)) p.Label = PointLabel(p.DisplayTime);
            BuildPeriods(all);

            var current = _periods.FirstOrDefault();
            SelectPeriodInternal(current);
            SelectPointInternal(current?.Points.FirstOrDefault(p => p.IsAvailable) ?? current?.Points.FirstOrDefault(), raise: false);
        }

        private void BuildPeriods(List<TimePoint> all)
        {
            var groups = new Dictionary<string, PeriodGroup>();
            var ordered = new List<PeriodGroup>();
            foreach (var tp in all)
            {
                var (key, label) = Bucket(tp);
                if (!groups.TryGetValue(key, out var g))
                {
                    g = new PeriodGroup { Key = key, Label = label };
                    groups[key] = g;
                    ordered.Add(g);
                }
                g.Points.Add(tp);
                if (tp.DisplayTime > g.Max) g.Max = tp.DisplayTime;
            }

            // Period order = most recent first.
            _periods = ordered.OrderByDescending(g => g.Max).ToList();
            PeriodsHost.ItemsSource = _periods;
            UpdatePeriodRow();
        }

        public TimePoint SelectedPoint => _selectedPoint;

        /// <summary>
        /// Find the version point whose Tag equals the given tag and select it,
        /// switching to its period. Returns false when no point carries the tag
        /// (e.g. the specific deleted file isn't in the selected backup).
        /// </summary>
        public bool SelectPointByTag(object tag, bool raise = false)
        {
            if (tag == null) return false;
            foreach (var g in _periods)
            {
                var match = g.Points.FirstOrDefault(p => Equals(p.Tag, tag));
                if (match != null)
                {
                    SelectPeriodInternal(g);
                    SelectPointInternal(match, raise);
                    return true;
                }
            }
            return false;
        }

        public event Action<DateTime> PointSelected;
        public event Action<TimePoint> PointObjectSelected;

        /// <summary>The newest version boundary to resolve the "current" point against.</summary>
        public DateTime LatestResolveStamp { get; set; } = DateTime.MaxValue;

        // ---- bucketing ---------------------------------------------------

        private static (string Key, string Label) Bucket(TimePoint tp)
        {
            var culture = CultureInfo.CurrentUICulture;
            var d = tp.DisplayTime.Date;
            var today = DateTime.Now.Date;

            if (d == today)
                return ("Today", Properties.Resources.RestoreTimeline_Today);
            if (d == today.AddDays(-1))
                return ("Yesterday", Properties.Resources.RestoreTimeline_Yesterday);
            if (d > today.AddDays(-7))
                return (d.DayOfWeek.ToString(), culture.DateTimeFormat.GetDayName(d.DayOfWeek));
            if (d > today.AddDays(-14))
                return ("LastWeek", Properties.Resources.RestoreTimeline_LastWeek);
            return ("Earlier", Properties.Resources.RestoreTimeline_Earlier);
        }

        private static string PointLabel(DateTime s)
        {
            var culture = CultureInfo.CurrentCulture;
            var d = s.Date;
            var today = DateTime.Now.Date;
            var time = s.ToString("t", culture);
            if (d > today.AddDays(-7))
                return time;
            // Older than a week: date + time, with the year only when it differs
            // from the current year so the column stays short.
            var datePart = d.Year == today.Year
                ? DayMonth(culture, s)
                : s.ToString("d", culture);
            return datePart + " " + time;
        }

        // Day and month with no year when it's the current year. Derived from the
        // culture's short-date pattern minus its year part so the day/month order
        // follows the locale.
        private static string DayMonth(CultureInfo c, DateTime s)
        {
            var p = c.DateTimeFormat.ShortDatePattern
                .Replace("yyyy", "").Replace("yyy", "").Replace("yy", "").Replace("y", "");
            p = p.Trim().TrimEnd('/', '-', '.', ' ').TrimStart('/', '-', '.', ' ');
            if (p.Length < 2) return s.ToString("d", c); // year-only culture: defensive fallback
            // The slash separator already renders between; add it for dotted cultures.
            if (c.DateTimeFormat.DateSeparator == "." && !p.EndsWith(".")) p += ".";
            return s.ToString(p, c);
        }

        // ---- selection ---------------------------------------------------

        private void SelectPeriodInternal(PeriodGroup g)
        {
            _selectedPeriod = g;
            foreach (var x in _periods) x.IsSelected = ReferenceEquals(x, g);
            PointsHost.ItemsSource = g?.Points;
        }

        private void SelectPointInternal(TimePoint tp, bool raise)
        {
            _selectedPoint = tp;
            if (_selectedPeriod != null)
                foreach (var p in _selectedPeriod.Points) p.IsSelected = ReferenceEquals(p, tp);
            UpdateAsOf();
            if (tp != null)
                PointObjectSelected?.Invoke(tp);
            if (raise && tp != null)
                PointSelected?.Invoke(tp.ResolveStamp);
        }

        private void UpdateAsOf()
        {
            if (AsOfText == null) return;
            var culture = CultureInfo.CurrentCulture;
            string when;
            if (_selectedPoint == null || _selectedPoint.OldestWithoutTime)
            {
                when = Properties.Resources.RestoreTimeline_AsOf_Oldest;
            }
            else
            {
                var dt = _selectedPoint.DisplayTime;
                // Within the current week the date and time alone are shown. Older
                // dates get the weekday spelled out in front of the calendar date.
                when = dt.Date <= DateTime.Now.Date.AddDays(-7)
                    ? dt.ToString("dddd", CultureInfo.CurrentUICulture) + ", " + dt.ToString("g", culture)
                    : dt.ToString("g", culture);
            }
            AsOfText.Text = string.Format(CultureInfo.CurrentCulture,
                Properties.Resources.RestoreTimeline_AsOf, when);
        }

        private void Period_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is PeriodGroup g)
            {
                SelectPeriodInternal(g);
                SelectPointInternal(g.Points.FirstOrDefault(p => p.IsAvailable), raise: true);
            }
        }

        private void Point_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is TimePoint tp)
                SelectPointInternal(tp, raise: true);
        }

        // ---- models ------------------------------------------------------

        public sealed class TimePoint : INotifyPropertyChanged
        {
            public DateTime ResolveStamp { get; set; }   // boundary to pass to restore (end of interval)
            public DateTime DisplayTime { get; set; }    // when this version "is as of"
            public string Label { get; set; } = string.Empty;
            public bool IsCurrent { get; set; }          // the newest point
            public bool IsOldest { get; set; }
            /// <summary>True when the oldest point has no known time and shows
            /// the chain's date only.</summary>
            public bool OldestWithoutTime { get; set; }
            /// <summary>Optional payload identifying which version this point belongs to
            /// (e.g. a deleted-file row), so a caller can find a point by file.</summary>
            public object Tag { get; set; }
            /// <summary>
            /// When IsAvailable is false, why this point can't be used (e.g. "the
            /// backup disk this version lives on isn't available").
            /// </summary>
            public string UnavailableHint { get; set; }
            /// <summary>False for a point that can't be used; such points are skipped
            /// when a period's first point is picked automatically.</summary>
            public bool IsAvailable { get; set; } = true;
            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        public sealed class PeriodGroup : INotifyPropertyChanged
        {
            public string Key { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
            public List<TimePoint> Points { get; } = new List<TimePoint>();
            public DateTime Max { get; set; } = DateTime.MinValue;
            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
