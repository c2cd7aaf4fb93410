/*
 * Renders one backup source as a clickable card with a title, a checkbox or radio indicator, a
 * scan progress marker and a size-and-count line. Its dependency properties push changes into the
 * named elements through change callbacks. The constructor runs the same update methods once after
 * InitializeComponent, because callbacks do not fire for default values. Clicking the card toggles
 * IsSelected, and every change to IsSelected raises the bubbling SelectionChanged routed event.
 * The remove button raises RemoveClicked, so a container can handle both events for all its cards
 * in one place.
 */
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Controls;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup
{
    /// <summary>
    /// Card representing a backup source that can be toggled on or off, with optional scan stats
    /// and a removable variant for ad hoc folders.
    /// </summary>
    public partial class FolderSourceCard : UserControl
    {
        /// <summary>
        /// Changing this retitles the card through UpdateTitle, which shortens a path to its last
        /// folder name.
        /// </summary>
        public static readonly DependencyProperty DisplayNameProperty =
            DependencyProperty.Register(
                nameof(DisplayName),
                typeof(string),
                typeof(FolderSourceCard),
                new PropertyMetadata(string.Empty, OnDisplayNameChanged));

        public string DisplayName
        {
            get => (string)GetValue(DisplayNameProperty);
            set => SetValue(DisplayNameProperty, value);
        }

        public static readonly DependencyProperty FolderPathProperty =
            DependencyProperty.Register(
                nameof(FolderPath),
                typeof(string),
                typeof(FolderSourceCard),
                new PropertyMetadata(string.Empty));

        public string FolderPath
        {
            get => (string)GetValue(FolderPathProperty);
            set => SetValue(FolderPathProperty, value);
        }

        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register(
                nameof(IconSource),
                typeof(ImageSource),
                typeof(FolderSourceCard));

        public ImageSource? IconSource
        {
            get => (ImageSource?)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }

        /// <summary>
        /// Nullable like IBackupSource.Selected: true, false, or null for a mixed state; the
        /// default false means unselected.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(
                nameof(IsSelected),
                typeof(bool?),
                typeof(FolderSourceCard),
                new PropertyMetadata(false, OnIsSelectedChanged));

        public bool? IsSelected
        {
            get => (bool?)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// Size in bytes. Null means unknown, and it is shown as zero when a file count exists.
        /// </summary>
        public static readonly DependencyProperty FolderSizeProperty =
            DependencyProperty.Register(
                nameof(FolderSize),
                typeof(long?),
                typeof(FolderSourceCard),
                new PropertyMetadata(null, OnStatsStateChanged));

        public long? FolderSize
        {
            get => (long?)GetValue(FolderSizeProperty);
            set => SetValue(FolderSizeProperty, value);
        }

        /// <summary>
        /// Null means not yet counted and hides both the stats and the no-files message. A value of
        /// 0 shows the no-files message once no scan is running.
        /// </summary>
        public static readonly DependencyProperty FileCountProperty =
            DependencyProperty.Register(
                nameof(FileCount),
                typeof(long?),
                typeof(FolderSourceCard),
                new PropertyMetadata(null, OnFileCountChanged));

        public long? FileCount
        {
            get => (long?)GetValue(FileCountProperty);
            set => SetValue(FileCountProperty, value);
        }

        public static readonly DependencyProperty CanRemoveProperty =
            DependencyProperty.Register(
                nameof(CanRemove),
                typeof(bool),
                typeof(FolderSourceCard),
                new PropertyMetadata(false));

        /// <summary>
        /// Whether the card exposes a remove button. Used for ad hoc folders.
        /// </summary>
        public bool CanRemove
        {
            get => (bool)GetValue(CanRemoveProperty);
            set => SetValue(CanRemoveProperty, value);
        }

        public static readonly DependencyProperty UseRadioStyleProperty =
            DependencyProperty.Register(
                nameof(UseRadioStyle),
                typeof(bool),
                typeof(FolderSourceCard),
                new PropertyMetadata(false, OnUseRadioStyleChanged));

        /// <summary>
        /// Whether the selection indicator is rendered as a radio button instead of a checkbox,
        /// for mutually exclusive locations.
        /// </summary>
        public bool UseRadioStyle
        {
            get => (bool)GetValue(UseRadioStyleProperty);
            set => SetValue(UseRadioStyleProperty, value);
        }

        /// <summary>
        /// While true, the progress marker shows and the no-files message is held back, even when
        /// the count is 0.
        /// </summary>
        public static readonly DependencyProperty IsScanRunningProperty =
            DependencyProperty.Register(
                nameof(IsScanRunning),
                typeof(bool),
                typeof(FolderSourceCard),
                new PropertyMetadata(false, OnStatsStateChanged));

        public bool IsScanRunning
        {
            get => (bool)GetValue(IsScanRunningProperty);
            set => SetValue(IsScanRunningProperty, value);
        }

        public static readonly DependencyProperty CloudFileCountProperty =
            DependencyProperty.Register(
                nameof(CloudFileCount),
                typeof(long?),
                typeof(FolderSourceCard),
                new PropertyMetadata(null, OnStatsStateChanged));

        public long? CloudFileCount
        {
            get => (long?)GetValue(CloudFileCountProperty);
            set => SetValue(CloudFileCountProperty, value);
        }

        public static readonly DependencyProperty CloudFileSizeProperty =
            DependencyProperty.Register(
                nameof(CloudFileSize),
                typeof(long?),
                typeof(FolderSourceCard),
                new PropertyMetadata(null, OnStatsStateChanged));

        public long? CloudFileSize
        {
            get => (long?)GetValue(CloudFileSizeProperty);
            set => SetValue(CloudFileSizeProperty, value);
        }

        public static readonly RoutedEvent SelectionChangedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(SelectionChanged),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(FolderSourceCard));

        /// <summary>
        /// Fires when this card's selection changes.
        /// </summary>
        public event RoutedEventHandler SelectionChanged
        {
            add => AddHandler(SelectionChangedEvent, value);
            remove => RemoveHandler(SelectionChangedEvent, value);
        }

        public static readonly RoutedEvent RemoveClickedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(RemoveClicked),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(FolderSourceCard));

        /// <summary>
        /// Fires when the user clicks the remove button.
        /// </summary>
        public event RoutedEventHandler RemoveClicked
        {
            add => AddHandler(RemoveClickedEvent, value);
            remove => RemoveHandler(RemoveClickedEvent, value);
        }

        public FolderSourceCard()
        {
            // Named elements exist only after InitializeComponent, so the three update methods run
            // after it to apply the title, stats and indicator for the current values.
            InitializeComponent();
            UpdateTitle();
            UpdateStatsLine();
            ApplySelectorStyle();
        }

        private static void OnDisplayNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FolderSourceCard)?.UpdateTitle();
        }

        /// <summary>
        /// Shows only the final folder name as the title when the display name is a path.
        /// </summary>
        private void UpdateTitle()
        {
            // Returns while the element is not yet created; the constructor calls this again once
            // it exists.
            if (TitleText == null)
                return;

            string displayName = DisplayName ?? string.Empty;
            string title = displayName;

            // Example: "D:\Data\Photos\" trims to "D:\Data\Photos" and shows "Photos"; a name with
            // no slash, such as "Documents", is shown unchanged.
            if (displayName.IndexOfAny(new[] { '\\', '/' }) >= 0)
            {
                string leaf = Path.GetFileName(displayName.TrimEnd('\\', '/'));
                // An empty leaf keeps the full display name rather than leaving a blank title. For
                // example, "/" trims to an empty string.
                if (!string.IsNullOrEmpty(leaf))
                    title = leaf;
            }

            TitleText.Text = title;
        }

        private static void OnUseRadioStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FolderSourceCard)?.ApplySelectorStyle();
        }

        /// <summary>
        /// Swaps the visible indicator between the checkbox and the radio indicator.
        /// </summary>
        private void ApplySelectorStyle()
        {
            if (SelectCheckBox == null || RadioIndicator == null)
                return;

            // Exactly one of the two indicators is visible at a time; the default false shows the
            // checkbox.
            bool radio = UseRadioStyle;
            SelectCheckBox.Visibility = radio ? Visibility.Collapsed : Visibility.Visible;
            RadioIndicator.Visibility = radio ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CardBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // True becomes false and false becomes true. An indeterminate null counts as false and
            // becomes true. The set goes through the dependency property, so OnIsSelectedChanged
            // raises SelectionChanged.
            IsSelected = !IsSelected.GetValueOrDefault();
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // Marks the button's Click handled so it does not bubble on to Click handlers further
            // up the tree. The card then reports the click as its own RemoveClicked event, with
            // itself as source.
            e.Handled = true;
            RaiseEvent(new RoutedEventArgs(RemoveClickedEvent, this));
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Raised for every value change, whether it comes from a click, a binding or code.
            // Setting the same value again raises nothing, because the dependency property system
            // skips callbacks for unchanged values.
            if (d is FolderSourceCard card)
                card.RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, card));
        }

        private static void OnFileCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FolderSourceCard)?.UpdateStatsLine();
        }

        /// <summary>
        /// Shared by size, scan state and both cloud values, so a change to any of them redraws the
        /// stats line.
        /// </summary>
        private static void OnStatsStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FolderSourceCard)?.UpdateStatsLine();
        }

        private void UpdateStatsLine()
        {
            // Returns until all six elements exist, so partial updates never happen.
            if (ScanProgress == null || StatsPanel == null || StatsText == null
                || CloudLine == null || CloudText == null || NoFilesText == null)
            {
                return;
            }

            // Cases: scanning with no count shows only the progress marker. A count of 0 with no
            // scan shows only the no-files message. A count of 12 shows the stats panel, with a
            // null size read as 0.
            bool scanning = IsScanRunning;
            bool hasFileCount = FileCount.HasValue;
            bool hasFiles = hasFileCount && FileCount!.Value > 0;
            long count = FileCount ?? 0;
            long size = FolderSize ?? 0;

            // Progress and stats are independent, so a rescan of a source that already has a count
            // shows both.
            ScanProgress.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
            StatsPanel.Visibility = hasFiles ? Visibility.Visible : Visibility.Collapsed;
            NoFilesText.Visibility = !scanning && hasFileCount && !hasFiles ? Visibility.Visible : Visibility.Collapsed;

            // With no files the panel is collapsed, so the stats text is left as it was rather
            // than rewritten.
            if (!hasFiles)
                return;

            StatsText.Text = FormatStats(size, count);
            // The cloud line is collapsed whenever stats are shown.
            CloudLine.Visibility = Visibility.Collapsed;
        }

        private static string FormatStats(long bytes, long count, bool includeLabel = true)
        {
            // A null result from ConvertBytes becomes an empty string, so the format never
            // receives null. The size comes first, then the count, separated by a bullet.
            string sizeText = Converter.ConvertBytes(bytes, 2, false) ?? string.Empty;
            string countText = Converter.PrettyNumberConverter(count);
            string text = string.Format(CultureInfo.CurrentCulture, "{0} • {1}", sizeText, countText);

            // When includeLabel is set, the localized files label from resources is appended after
            // the count with a space.
            return includeLabel
                ? $"{text} {Properties.Resources.BackupSource_Files}"
                : text;
        }
    }
}
