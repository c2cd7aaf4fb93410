/*
 * Hosts a WPF control that shows backup sources either as tiles or as a details grid, with a
 * summary panel, a mark-all check box and add, edit, remove and refresh buttons. Assigning
 * ItemsSource, loading the control, or a CollectionChanged from the bound collection all lead to
 * Refresh, which rebuilds the summary, the mark-all state, the empty hint, the button state and
 * the column layout from a fresh snapshot of the items. The control never adds or removes items
 * itself; it raises events such as AddFolderRequested or RemoveRequested for the host to act on.
 * The one thing it changes directly is each item's Selected flag, from row clicks and the mark-all
 * box. A guard field stops the mark-all box's own programmatic updates from being treated as user
 * clicks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using MelsaRa.Shared.Lib.DiskControls.Properties;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup
{
    public partial class BackupSourcePicker : UserControl
    {
        #region Fields

        /// <summary>
        /// True only while UpdateMarkAllCheckBox is setting MarkAllCheckBox.IsChecked. Setting it
        /// to true or false raises Checked or Unchecked, which would call SelectAll. Without the
        /// flag, that call would rewrite every item and raise SelectionChanged a second time.
        /// </summary>
        private bool _updatingMarkAll;

        /// <summary>
        /// A new value moves the CollectionChanged subscription from the old collection to the new
        /// one, then refreshes everything.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(BackupSourcePicker), new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Defaults to Tiles. A change recomputes the remove button's visibility and refreshes the
        /// tiles when switching to them.
        /// </summary>
        public static readonly DependencyProperty ViewModeProperty = DependencyProperty.Register(
            nameof(ViewMode), typeof(BackupSourceViewMode), typeof(BackupSourcePicker), new PropertyMetadata(BackupSourceViewMode.Tiles, OnViewModeChanged));

        public static readonly DependencyProperty CanRefreshProperty = DependencyProperty.Register(
            nameof(CanRefresh), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(true));

        /// <summary>
        /// While true, the refresh button raises CancelRequested instead of RefreshRequested.
        /// </summary>
        public static readonly DependencyProperty IsScanningProperty = DependencyProperty.Register(
            nameof(IsScanning), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(false));

        public static readonly DependencyProperty ShowAddButtonProperty = DependencyProperty.Register(
            nameof(ShowAddButton), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(true, OnActionButtonVisibilityChanged));

        public static readonly DependencyProperty ShowEditButtonProperty = DependencyProperty.Register(
            nameof(ShowEditButton), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(true));

        /// <summary>
        /// Shown only in Details mode; see UpdateActionButtonVisibility.
        /// </summary>
        public static readonly DependencyProperty ShowRemoveButtonProperty = DependencyProperty.Register(
            nameof(ShowRemoveButton), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(true, OnActionButtonVisibilityChanged));

        public static readonly DependencyProperty ShowScanningStatusProperty = DependencyProperty.Register(
            nameof(ShowScanningStatus), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(true));

        /// <summary>
        /// Can only take effect when some source has cloud files; see UpdateColumnLayout.
        /// </summary>
        public static readonly DependencyProperty ShowLocationColumnProperty = DependencyProperty.Register(
            nameof(ShowLocationColumn), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(false, OnShowLocationColumnChanged));

        public static readonly DependencyProperty OneDriveExclusiveHintProperty = DependencyProperty.Register(
            nameof(OneDriveExclusiveHint), typeof(string), typeof(BackupSourcePicker), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ShowViewSwitchProperty = DependencyProperty.Register(
            nameof(ShowViewSwitch), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(true));

        /// <summary>
        /// The resource string is read once, when the property is registered, so this default does
        /// not follow later culture changes.
        /// </summary>
        public static readonly DependencyProperty EmptyStateTitleProperty = DependencyProperty.Register(
            nameof(EmptyStateTitle), typeof(string), typeof(BackupSourcePicker), new PropertyMetadata(Properties.Resources.BackupSource_EmptyTitle));

        public static readonly DependencyProperty EmptyStateTextProperty = DependencyProperty.Register(
            nameof(EmptyStateText), typeof(string), typeof(BackupSourcePicker), new PropertyMetadata(Properties.Resources.BackupSource_EmptyText));

        #endregion
        #region Properties

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public BackupSourceViewMode ViewMode
        {
            get => (BackupSourceViewMode)GetValue(ViewModeProperty);
            set => SetValue(ViewModeProperty, value);
        }

        public bool CanRefresh
        {
            get => (bool)GetValue(CanRefreshProperty);
            set => SetValue(CanRefreshProperty, value);
        }

        public bool IsScanning
        {
            get => (bool)GetValue(IsScanningProperty);
            set => SetValue(IsScanningProperty, value);
        }

        public bool ShowAddButton
        {
            get => (bool)GetValue(ShowAddButtonProperty);
            set => SetValue(ShowAddButtonProperty, value);
        }

        public bool ShowEditButton
        {
            get => (bool)GetValue(ShowEditButtonProperty);
            set => SetValue(ShowEditButtonProperty, value);
        }

        public bool ShowRemoveButton
        {
            get => (bool)GetValue(ShowRemoveButtonProperty);
            set => SetValue(ShowRemoveButtonProperty, value);
        }

        public bool ShowScanningStatus
        {
            get => (bool)GetValue(ShowScanningStatusProperty);
            set => SetValue(ShowScanningStatusProperty, value);
        }

        public bool ShowLocationColumn
        {
            get => (bool)GetValue(ShowLocationColumnProperty);
            set => SetValue(ShowLocationColumnProperty, value);
        }

        public string OneDriveExclusiveHint
        {
            get => (string)GetValue(OneDriveExclusiveHintProperty);
            set => SetValue(OneDriveExclusiveHintProperty, value);
        }

        public bool ShowViewSwitch
        {
            get => (bool)GetValue(ShowViewSwitchProperty);
            set => SetValue(ShowViewSwitchProperty, value);
        }

        public string EmptyStateTitle
        {
            get => (string)GetValue(EmptyStateTitleProperty);
            set => SetValue(EmptyStateTitleProperty, value);
        }

        public string EmptyStateText
        {
            get => (string)GetValue(EmptyStateTextProperty);
            set => SetValue(EmptyStateTextProperty, value);
        }

        /// <summary>
        /// Passes straight through to SummaryPanel and has no dependency property behind it, so it
        /// cannot be the target of a binding.
        /// </summary>
        public string? SelectionHint
        {
            get => SummaryPanel.HintText;
            set => SummaryPanel.HintText = value;
        }

        /// <summary>
        /// This is the grid's highlighted row, which is separate from an item's Selected check
        /// flag. Selection in the tiles view is not reflected here.
        /// </summary>
        public IBackupSource? SelectedSource => DataGrid.SelectedItem as IBackupSource;

        /// <summary>
        /// Builds a new list on each read from the grid's highlighted rows. Items that are not
        /// IBackupSource are left out.
        /// </summary>
        public IReadOnlyList<IBackupSource> SelectedSources => DataGrid.SelectedItems.OfType<IBackupSource>().ToList();

        #endregion
        #region Events

        public event EventHandler? AddFolderRequested;
        public event EventHandler? AddFilesRequested;
        public event EventHandler? EditRequested;
        public event EventHandler? RemoveSelectedRequested;
        /// <summary>
        /// Raised from the tiles view and carries the source to remove. RemoveSelectedRequested
        /// carries nothing, so the host reads SelectedSources.
        /// </summary>
        public event EventHandler<BackupSourceEventArgs>? RemoveRequested;
        public event EventHandler? RefreshRequested;
        public event EventHandler? CancelRequested;
        /// <summary>
        /// Raised when check flags change. Changes to the grid's row highlight do not raise it.
        /// </summary>
        public event EventHandler? SelectionChanged;

        #endregion
        #region Constructor

        public BackupSourcePicker()
        {
            InitializeComponent();

            // Closes the add popup first, then raises the matching event with this control as
            // sender.
            AddSourceMenu.AddFolderRequested += (_, _) => { AddSourcePopup.IsOpen = false; AddFolderRequested?.Invoke(this, EventArgs.Empty); };
            AddSourceMenu.AddFileRequested += (_, _) => { AddSourcePopup.IsOpen = false; AddFilesRequested?.Invoke(this, EventArgs.Empty); };

            // OnUnloaded detaches from the collection, so OnLoaded attaches again and refreshes
            // when the control is shown again.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        #endregion
        #region Public methods

        public void Refresh()
        {
            UpdateStats();
            TilesView.Refresh();
        }

        public void UpdateStats()
        {
            // Takes a single snapshot so every update below sees the same items. A null
            // ItemsSource counts as empty, which hides the grid and shows EmptyHint.
            var sources = ItemsSource?.OfType<IBackupSource>().ToList() ?? new List<IBackupSource>();

            SummaryPanel.Update(sources);
            UpdateMarkAllCheckBox(sources);
            UpdateEmptyState(sources.Count);
            UpdateActionButtons();
            UpdateColumnLayout();
        }

        #endregion
        #region Event handlers

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not BackupSourcePicker sender)
                return;

            // Detaching the old collection stops its changes from refreshing this control after it
            // has been replaced.
            if (e.OldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= sender.OnSourceCollectionChanged;

            // This can run before Loaded, and OnLoaded subscribes again. SubscribeToCollection
            // makes sure only one handler ends up attached.
            sender.SubscribeToCollection(e.NewValue as INotifyCollectionChanged);
            sender.Refresh();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SubscribeToCollection(ItemsSource as INotifyCollectionChanged);
            UpdateActionButtonVisibility();
            Refresh();
        }

        private void SubscribeToCollection(INotifyCollectionChanged? collection)
        {
            if (collection == null)
                return;

            // Removing before adding keeps the handler attached once. For example, a subscription
            // made here followed by OnLoaded first removes the handler, then adds it, which leaves
            // one handler.
            collection.CollectionChanged -= OnSourceCollectionChanged;
            collection.CollectionChanged += OnSourceCollectionChanged;
        }

        private static void OnViewModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not BackupSourcePicker sender)
                return;

            sender.UpdateActionButtonVisibility();

            // Tiles are refreshed only when switching to them. Switching to Details leaves the
            // grid to its bindings.
            if ((BackupSourceViewMode)e.NewValue == BackupSourceViewMode.Tiles)
                sender.TilesView.Refresh();
        }

        private static void OnActionButtonVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as BackupSourcePicker)?.UpdateActionButtonVisibility();
        }

        private void UpdateActionButtonVisibility()
        {
            AddButton.Visibility = ShowAddButton ? Visibility.Visible : Visibility.Collapsed;
            // Both conditions are needed. In Tiles mode the button is collapsed even when
            // ShowRemoveButton is true, and the tiles raise RemoveRequested per item instead.
            RemoveButton.Visibility = ViewMode == BackupSourceViewMode.Details && ShowRemoveButton ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OnShowLocationColumnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as BackupSourcePicker)?.UpdateColumnLayout();
        }

        /// <summary>
        /// Shows either the combined files/size columns or the split local/cloud columns.
        /// The split is used when <see cref="ShowLocationColumn"/> is set and at least one
        /// source has cloud files.
        /// </summary>
        private void UpdateColumnLayout()
        {
            // Does nothing while the named column is not yet assigned. Refresh applies the layout
            // later through UpdateStats.
            if (FilesColumn == null)
                return;

            // A null CloudFilesCount counts as 0. With ShowLocationColumn true, counts of null and
            // 3 give the split layout, while counts of null and 0 give the combined one.
            var useLocalCloudSplit = ShowLocationColumn && (ItemsSource?.OfType<IBackupSource>().Any(s => (s.CloudFilesCount ?? 0) > 0) ?? false);

            var combinedColumnsVisibility = useLocalCloudSplit ? Visibility.Collapsed : Visibility.Visible;
            var splitColumnsVisibility = useLocalCloudSplit ? Visibility.Visible : Visibility.Collapsed;

            FilesColumn.Visibility = combinedColumnsVisibility;
            SizeColumn.Visibility = combinedColumnsVisibility;
            LocalFilesColumn.Visibility = splitColumnsVisibility;
            LocalSizeColumn.Visibility = splitColumnsVisibility;
            CloudFilesColumn.Visibility = splitColumnsVisibility;
            CloudSizeColumn.Visibility = splitColumnsVisibility;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaches only the collection that is current at unload time.
            if (ItemsSource is INotifyCollectionChanged c)
                c.CollectionChanged -= OnSourceCollectionChanged;
        }

        private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // The collection may raise changes from a thread other than the UI thread. Invoke runs
            // Refresh on the UI thread and blocks the raising thread until it finishes; on the UI
            // thread it runs at once.
            Dispatcher.Invoke(Refresh);
        }

        private void TilesToggle_Checked(object sender, RoutedEventArgs e)
        {
            ViewMode = BackupSourceViewMode.Tiles;
        }

        private void DetailsToggle_Checked(object sender, RoutedEventArgs e)
        {
            ViewMode = BackupSourceViewMode.Details;
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            AddSourcePopup.IsOpen = !AddSourcePopup.IsOpen;
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            EditRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            RemoveSelectedRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // The same button doubles as cancel while a scan is running.
            if (IsScanning)
                CancelRequested?.Invoke(this, EventArgs.Empty);
            else
                RefreshRequested?.Invoke(this, EventArgs.Empty);
        }

        private void TilesView_RemoveRequested(object? sender, BackupSourceEventArgs e)
        {
            RemoveRequested?.Invoke(this, e);
        }

        private void TilesView_SelectionChanged(object? sender, EventArgs e)
        {
            OnSelectionStateChanged();
        }

        private void DataGridRow_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            EditRequested?.Invoke(this, EventArgs.Empty);
            // Marks the event handled so the double-click goes no further up the tree.
            e.Handled = true;
        }

        private void DataGridRow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Acts on DataGrid.SelectedItem, not on the row that raised the event. A null Selected
            // counts as unchecked, so the first click sets it to true.
            if (DataGrid.SelectedItem is IBackupSource source)
            {
                source.Selected = !(source.Selected ?? false);
                OnSelectionStateChanged();
            }
        }

        private void RowCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the summary and the mark-all state after a row check box has been clicked.
            OnSelectionStateChanged();
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only enables or disables buttons; SelectionChanged is not raised for a change of
            // highlight.
            UpdateActionButtons();
        }

        private void MarkAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            SelectAll(true);
        }

        private void MarkAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            SelectAll(false);
        }

        private void SelectAll(bool value)
        {
            // Set while the box is changed from code, so only real user clicks get through.
            if (_updatingMarkAll)
                return;

            // Sets the flag on every item in ItemsSource, not just the ones the current view
            // shows.
            IEnumerable<IBackupSource> allSources = ItemsSource?.OfType<IBackupSource>() ?? Enumerable.Empty<IBackupSource>();
            foreach (var source in allSources)
                source.Selected = value;

            OnSelectionStateChanged();
        }

        private void OnSelectionStateChanged()
        {
            // Uses the same snapshot approach as UpdateStats but leaves the empty state, the
            // buttons and the columns alone.
            var sources = ItemsSource?.OfType<IBackupSource>().ToList() ?? new List<IBackupSource>();
            SummaryPanel.Update(sources);
            UpdateMarkAllCheckBox(sources);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateMarkAllCheckBox(IReadOnlyList<IBackupSource> sources)
        {
            _updatingMarkAll = true;
            try
            {
                // With no items, the box is shown unchecked rather than indeterminate.
                if (!sources.Any())
                {
                    MarkAllCheckBox.IsChecked = false;
                    return;
                }

                var allChecked = sources.All(s => s.Selected ?? false);
                var noneChecked = sources.All(s => !(s.Selected ?? false));

                // A null Selected counts as false. Flags of true, false, null give neither all nor
                // none, so the box becomes indeterminate (null). Flags of false, null give none,
                // so it becomes unchecked.
                MarkAllCheckBox.IsChecked = allChecked ? true : noneChecked ? false : null;
            }
            finally
            {
                _updatingMarkAll = false;
            }
        }

        private void UpdateEmptyState(int count)
        {
            bool hasSources = count > 0;
            DataGrid.Visibility = hasSources ? Visibility.Visible : Visibility.Collapsed;
            EmptyHint.Visibility = hasSources ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateActionButtons()
        {
            var selected = DataGrid.SelectedItems.OfType<IBackupSource>().ToList();
            // Edit is enabled as soon as any row is highlighted.
            EditButton.IsEnabled = selected.Any();
            // Remove is enabled if at least one highlighted source has CanRemove. For example,
            // with two rows highlighted and only one removable the button is enabled, and the host
            // still receives both through SelectedSources.
            RemoveButton.IsEnabled = selected.Any(s => s.CanRemove);
        }

        #endregion
    }
}
