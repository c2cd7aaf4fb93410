/*
 * Splits a bound collection of backup sources into OneDrive, common and additional groups, and
 * shows each group only when it has items. Every route into the layout ends in Rebuild: a new
 * ItemsSource, the Loaded event, a CollectionChanged notification from the collection, or a call
 * to Refresh. The view keeps at most one CollectionChanged handler on the current collection. It
 * attaches that handler when the collection is set or the view loads, and detaches it when the
 * collection is replaced or the view unloads. Card routed events bubble up to the view and are
 * raised again as plain .NET events.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup
{
    /// <summary>
    /// Container hosting the backup source folder cards with grouped layout.
    /// Grouping:
    /// - OneDrive: mutually exclusive radio choices + other OneDrive locations.
    /// - Common: standard locations.
    /// - Additional: user-chosen ad hoc folders.
    /// </summary>
    public partial class BackupSourceTilesView : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(
                nameof(ItemsSource),
                typeof(IEnumerable),
                typeof(BackupSourceTilesView),
                new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Collection of objects implementing <see cref="IBackupSource"/>.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public static readonly DependencyProperty OneDriveExclusiveHintProperty =
            DependencyProperty.Register(
                nameof(OneDriveExclusiveHint),
                typeof(string),
                typeof(BackupSourceTilesView),
                new PropertyMetadata(string.Empty, OnOneDriveExclusiveHintChanged));

        /// <summary>
        /// Small label shown with the exactly-one OneDrive folder radio group.
        /// </summary>
        public string OneDriveExclusiveHint
        {
            get => (string)GetValue(OneDriveExclusiveHintProperty);
            set => SetValue(OneDriveExclusiveHintProperty, value);
        }

        /// <summary>
        /// Writes the hint straight into the text element so a change shows without a rebuild. The
        /// null check skips changes that arrive before InitializeComponent has created the element,
        /// and Rebuild copies the current value later.
        /// </summary>
        private static void OnOneDriveExclusiveHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BackupSourceTilesView view && view.OneDriveExclusiveHintText != null)
            {
                view.OneDriveExclusiveHintText.Text = (string)e.NewValue;
            }
        }

        /// <summary>
        /// Raised when a source card's X button is clicked.
        /// </summary>
        public event EventHandler<BackupSourceEventArgs>? RemoveRequested;

        /// <summary>
        /// Raised when any source card's selection state changes.
        /// </summary>
        public event EventHandler? SelectionChanged;

        public BackupSourceTilesView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BackupSourceTilesView view)
            {
                // Detaching the old collection first stops a replaced collection from triggering
                // rebuilds of this view.
                if (e.OldValue is INotifyCollectionChanged oldObs)
                    oldObs.CollectionChanged -= view.OnSourceCollectionChanged;

                view.SubscribeToCollection(e.NewValue as INotifyCollectionChanged);
                view.Rebuild();
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SubscribeToCollection(ItemsSource as INotifyCollectionChanged);
            Rebuild();
        }

        private void SubscribeToCollection(INotifyCollectionChanged? collection)
        {
            if (collection == null)
                return;

            // Removing before adding keeps exactly one handler, since OnItemsSourceChanged and
            // OnLoaded both call this for the same collection and removing an unattached handler
            // does nothing.
            collection.CollectionChanged -= OnSourceCollectionChanged;
            collection.CollectionChanged += OnSourceCollectionChanged;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaches while the view is unloaded; OnLoaded attaches again if the view is shown
            // once more.
            if (ItemsSource is INotifyCollectionChanged obs)
                obs.CollectionChanged -= OnSourceCollectionChanged;
        }

        private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Invoke runs Rebuild on the view's UI thread and waits for it, so a collection
            // changed from a worker thread still updates the controls on their own thread.
            Dispatcher.Invoke(Rebuild);
        }

        /// <summary>
        /// Re-evaluates group membership and visibility.
        /// </summary>
        public void Refresh() => Rebuild();

        private void Rebuild()
        {
            // A null ItemsSource gives an empty list and collapses every group; items that are not
            // IBackupSource are dropped.
            var all = (ItemsSource?.OfType<IBackupSource>() ?? Enumerable.Empty<IBackupSource>()).ToList();

            // A source flagged both OneDrive and common goes only to OneDrive, and anything that
            // is neither becomes additional, so each item lands in exactly one group.
            var oneDrive = all.Where(s => s.IsOneDrive).ToList();
            var common = all.Where(s => !s.IsOneDrive && s.IsCommon).ToList();
            var additional = all.Where(s => !s.IsOneDrive && !s.IsCommon).ToList();

            var oneDriveExclusive = oneDrive.Where(s => s.IsExclusiveChoice).ToList();
            var oneDriveOther = oneDrive.Where(s => !s.IsExclusiveChoice).ToList();

            Visibility commonVis = common.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CommonFoldersHeader.Visibility = commonVis;
            CommonFoldersPanel.Visibility = commonVis;
            CommonFoldersPanel.ItemsSource = common;

            // The header follows the whole OneDrive list, while the exclusive row and the other
            // panel collapse on their own; two exclusive items and no others show the header and
            // row but hide the panel.
            OneDriveFoldersHeader.Visibility = oneDrive.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            OneDriveExclusiveRow.Visibility = oneDriveExclusive.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            OneDriveExclusivePanel.ItemsSource = oneDriveExclusive;
            OneDriveExclusiveHintText.Text = OneDriveExclusiveHint;

            OneDriveFoldersPanel.Visibility = oneDriveOther.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            OneDriveFoldersPanel.ItemsSource = oneDriveOther;

            Visibility additionalVis = additional.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            AdditionalFoldersHeader.Visibility = additionalVis;
            AdditionalFoldersPanel.Visibility = additionalVis;
            AdditionalFoldersPanel.ItemsSource = additional;
        }

        private void FolderCard_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Forwarded with empty args, so listeners learn that some card's selection changed but
            // not which one.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void FolderCard_RemoveClicked(object sender, RoutedEventArgs e)
        {
            // The item is taken from the card's DataContext, and a card without an IBackupSource
            // context raises nothing. The view only reports the request and leaves the removal to
            // its listeners.
            if (sender is FolderSourceCard card && card.DataContext is IBackupSource source)
            {
                RemoveRequested?.Invoke(this, new BackupSourceEventArgs(source));
            }
        }
    }
}
