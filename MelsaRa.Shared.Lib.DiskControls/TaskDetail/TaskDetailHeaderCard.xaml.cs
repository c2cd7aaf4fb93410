/*
 * A WPF header card that a host fills through dependency properties, backed by the named elements
 * RootCard, GlyphTile, GlyphText and PictureImage from the control's XAML. Seven string properties
 * share OnTextChanged, which rebuilds every Has* flag from the current values at once, so no flag
 * depends on which property changed. IsCompact and Picture both lead into ApplyTile, which derives
 * the tile's fill, size, margin and glyph font from the two values together. The compact callback
 * first strips or restores RootCard's chrome. The Has* flags have private setters, and
 * OnTextChanged is the only code that writes them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.TaskDetail
{
    public partial class TaskDetailHeaderCard : UserControl
    {
        /// <summary>
        /// Defaults to false, and the callback fires only on a real change. The constructor does
        /// not call ApplyTile, so a card that never sets IsCompact or Picture keeps the tile
        /// exactly as the XAML lays it out.
        /// </summary>
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(false, OnIsCompactChanged));

        /// <summary>
        /// Has no change callback; whether the glyph or the picture is shown is decided in
        /// ApplyTile.
        /// </summary>
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(TaskDetailHeaderCard),
                new PropertyMetadata("\uE8F1"));

        /// <summary>
        /// Null by default, meaning no artwork; any non-null source switches the tile to picture
        /// mode through OnPictureChanged.
        /// </summary>
        public static readonly DependencyProperty PictureProperty =
            DependencyProperty.Register(nameof(Picture), typeof(ImageSource), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(null, OnPictureChanged));

        /// <summary>
        /// Title triggers OnTextChanged even though no flag depends on it. The recompute does no
        /// harm because every flag is rebuilt from the current values.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(string.Empty, OnTextChanged));

        /// <summary>
        /// A Detail that is null, empty or whitespace counts as absent, so a value of a few spaces
        /// still leaves HasDetail false.
        /// </summary>
        public static readonly DependencyProperty DetailProperty =
            DependencyProperty.Register(nameof(Detail), typeof(string), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(string.Empty, OnTextChanged));

        /// <summary>
        /// Text in either FootLabel or FootValue is enough to raise HasFoot; HasFoot drops only
        /// once both are blank.
        /// </summary>
        public static readonly DependencyProperty FootLabelProperty =
            DependencyProperty.Register(nameof(FootLabel), typeof(string), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(string.Empty, OnTextChanged));

        public static readonly DependencyProperty FootValueProperty =
            DependencyProperty.Register(nameof(FootValue), typeof(string), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(string.Empty, OnTextChanged));

        /// <summary>
        /// Drives HasFootChip independently of HasFoot, so the chip flag can be true while both
        /// foot label and value are blank.
        /// </summary>
        public static readonly DependencyProperty FootChipTextProperty =
            DependencyProperty.Register(nameof(FootChipText), typeof(string), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(string.Empty, OnTextChanged));

        /// <summary>
        /// Has no callback and affects no flag; changing it runs no code in this class.
        /// </summary>
        public static readonly DependencyProperty FootChipToneProperty =
            DependencyProperty.Register(nameof(FootChipTone), typeof(PillTone), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(PillTone.Neutral));

        /// <summary>
        /// A computed flag, written only from OnTextChanged; it is true whenever FootChipText has
        /// non-whitespace text.
        /// </summary>
        public static readonly DependencyProperty HasFootChipProperty =
            DependencyProperty.Register(nameof(HasFootChip), typeof(bool), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(false));

        /// <summary>
        /// Optional metric readout (e.g. RAM). MetricGlyph has a default so a caller
        /// only supplies a label + value; HasMetric flips the readout on once a value is set.
        /// </summary>
        public static readonly DependencyProperty MetricGlyphProperty =
            DependencyProperty.Register(nameof(MetricGlyph), typeof(string), typeof(TaskDetailHeaderCard),
                new PropertyMetadata("\uE895"));

        /// <summary>
        /// Feeds HasMetricLabel only. HasMetric looks at MetricValue alone, so a label without a
        /// value leaves HasMetric false.
        /// </summary>
        public static readonly DependencyProperty MetricLabelProperty =
            DependencyProperty.Register(nameof(MetricLabel), typeof(string), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(string.Empty, OnTextChanged));

        public static readonly DependencyProperty MetricValueProperty =
            DependencyProperty.Register(nameof(MetricValue), typeof(string), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(string.Empty, OnTextChanged));

        /// <summary>
        /// Defaults to null and has no callback; nothing in this class reads it.
        /// </summary>
        public static readonly DependencyProperty MetricBrushProperty =
            DependencyProperty.Register(nameof(MetricBrush), typeof(Brush), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(null));

        /// <summary>
        /// An arbitrary object with no callback; this class stores it and never inspects it.
        /// </summary>
        public static readonly DependencyProperty TrailingContentProperty =
            DependencyProperty.Register(nameof(TrailingContent), typeof(object), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(null));

        /// <summary>True when the detail (path) line has text; drives its visibility.</summary>
        public static readonly DependencyProperty HasDetailProperty =
            DependencyProperty.Register(nameof(HasDetail), typeof(bool), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(false));

        /// <summary>True when either foot value or foot label has text; drives the foot strip's visibility.</summary>
        public static readonly DependencyProperty HasFootProperty =
            DependencyProperty.Register(nameof(HasFoot), typeof(bool), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(false));

        /// <summary>True when the metric value has text; drives the metric readout's visibility.</summary>
        public static readonly DependencyProperty HasMetricProperty =
            DependencyProperty.Register(nameof(HasMetric), typeof(bool), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(false));

        /// <summary>True when the metric caption has text; drives the metric caption's visibility.</summary>
        public static readonly DependencyProperty HasMetricLabelProperty =
            DependencyProperty.Register(nameof(HasMetricLabel), typeof(bool), typeof(TaskDetailHeaderCard),
                new PropertyMetadata(false));

        /// <summary>
        /// Only builds the XAML tree. Tile layout and the Has* flags stay at their declared
        /// defaults until a watched property changes.
        /// </summary>
        public TaskDetailHeaderCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True collapses the card to its slim form: no background, no border, no padding,
        /// and a smaller tile.
        /// </summary>
        public bool IsCompact
        {
            get => (bool)GetValue(IsCompactProperty);
            set => SetValue(IsCompactProperty, value);
        }

        /// <summary>
        /// Entering compact mode writes null background, zero border and zero padding as local
        /// values. Leaving it uses ClearValue instead of writing fixed numbers, so each property
        /// falls back to what the style or default supplies. ApplyTile runs in both directions
        /// because tile size, margin and font all depend on IsCompact.
        /// </summary>
        private static void OnIsCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TaskDetailHeaderCard self)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                self.RootCard.Background = null;
                self.RootCard.BorderThickness = new Thickness(0);
                self.RootCard.Padding = new Thickness(0);
            }
            else
            {
                self.RootCard.ClearValue(Control.BackgroundProperty);
                self.RootCard.ClearValue(Border.BorderThicknessProperty);
                self.RootCard.ClearValue(Border.PaddingProperty);
            }

            self.ApplyTile();
        }

        public string Glyph
        {
            get => (string)GetValue(GlyphProperty);
            set => SetValue(GlyphProperty, value);
        }

        /// <summary>
        /// Optional per-task artwork. When set it fills the tile and supplants the glyph.
        /// </summary>
        public ImageSource Picture
        {
            get => (ImageSource)GetValue(PictureProperty);
            set => SetValue(PictureProperty, value);
        }

        /// <summary>
        /// Any change, including a change back to null, reruns ApplyTile, so the glyph returns when
        /// the picture is cleared.
        /// </summary>
        private static void OnPictureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TaskDetailHeaderCard self)
            {
                self.ApplyTile();
            }
        }

        // Artwork fills the whole tile and supplants the glyph, so the tile drops its accent fill to
        // let the image read cleanly; a picture keeps the full tile size, while the margin and type
        // scale down with a compact card.
        private void ApplyTile()
        {
            // A null Picture is the only thing that switches the tile back to glyph mode.
            var hasPicture = Picture is not null;

            GlyphText.Visibility = hasPicture ? Visibility.Collapsed : Visibility.Visible;
            PictureImage.Visibility = hasPicture ? Visibility.Visible : Visibility.Collapsed;

            if (hasPicture)
            {
                GlyphTile.Background = Brushes.Transparent;
            }
            else
            {
                // Back to the resource-tracked accent fill rather than a captured arbitrary value.
                GlyphTile.SetResourceReference(
                    Border.BackgroundProperty,
                    "AccentLightBackgroundBrush");
            }

            // Worked sizes: with a picture the tile is 56 whatever IsCompact is; with no picture
            // it is 40 when compact and 56 otherwise. Width and Height take the same value, so the
            // tile stays square.
            GlyphTile.Width = GlyphTile.Height = hasPicture || !IsCompact ? 56 : 40;
            // The right margin is 14 when compact and 18 otherwise, with or without a picture.
            GlyphTile.Margin = IsCompact ? new Thickness(0, 0, 14, 0) : new Thickness(0, 0, 18, 0);
            // The font size is set even while GlyphText is collapsed, so the glyph comes back at
            // the right scale if Picture is cleared later.
            GlyphText.FontSize = IsCompact ? 19 : 26;
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Detail
        {
            get => (string)GetValue(DetailProperty);
            set => SetValue(DetailProperty, value);
        }

        public string FootLabel
        {
            get => (string)GetValue(FootLabelProperty);
            set => SetValue(FootLabelProperty, value);
        }

        public string FootValue
        {
            get => (string)GetValue(FootValueProperty);
            set => SetValue(FootValueProperty, value);
        }

        public string FootChipText
        {
            get => (string)GetValue(FootChipTextProperty);
            set => SetValue(FootChipTextProperty, value);
        }

        public PillTone FootChipTone
        {
            get => (PillTone)GetValue(FootChipToneProperty);
            set => SetValue(FootChipToneProperty, value);
        }

        public bool HasFootChip
        {
            get => (bool)GetValue(HasFootChipProperty);
            private set => SetValue(HasFootChipProperty, value);
        }

        public string MetricGlyph
        {
            get => (string)GetValue(MetricGlyphProperty);
            set => SetValue(MetricGlyphProperty, value);
        }

        public string MetricLabel
        {
            get => (string)GetValue(MetricLabelProperty);
            set => SetValue(MetricLabelProperty, value);
        }

        public string MetricValue
        {
            get => (string)GetValue(MetricValueProperty);
            set => SetValue(MetricValueProperty, value);
        }

        public Brush MetricBrush
        {
            get => (Brush)GetValue(MetricBrushProperty);
            set => SetValue(MetricBrushProperty, value);
        }

        public object TrailingContent
        {
            get => GetValue(TrailingContentProperty);
            set => SetValue(TrailingContentProperty, value);
        }

        public bool HasDetail
        {
            get => (bool)GetValue(HasDetailProperty);
            private set => SetValue(HasDetailProperty, value);
        }

        public bool HasFoot
        {
            get => (bool)GetValue(HasFootProperty);
            private set => SetValue(HasFootProperty, value);
        }

        public bool HasMetric
        {
            get => (bool)GetValue(HasMetricProperty);
            private set => SetValue(HasMetricProperty, value);
        }

        public bool HasMetricLabel
        {
            get => (bool)GetValue(HasMetricLabelProperty);
            private set => SetValue(HasMetricLabelProperty, value);
        }

        /// <summary>
        /// Reads the current property values rather than e.NewValue, which lets one callback serve
        /// all seven text properties. Null, empty and whitespace-only all count as absent. For
        /// example, an empty FootValue with a non-blank FootLabel gives HasFoot true; clearing
        /// FootLabel afterwards turns it false.
        /// </summary>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TaskDetailHeaderCard self)
            {
                return;
            }

            self.HasDetail = !string.IsNullOrWhiteSpace(self.Detail);
            self.HasFoot = !string.IsNullOrWhiteSpace(self.FootValue) || !string.IsNullOrWhiteSpace(self.FootLabel);
            self.HasMetric = !string.IsNullOrWhiteSpace(self.MetricValue);
            self.HasMetricLabel = !string.IsNullOrWhiteSpace(self.MetricLabel);
            self.HasFootChip = !string.IsNullOrWhiteSpace(self.FootChipText);
        }
    }
}
