/*
 * Lets the user browse and select files to restore from an IRestoreFileSource. It offers a folder
 * tree with an explorer grid, a flat paged list of every file, and a drives tab that appears only
 * when the host supplies content. Initialize stores the source and clears the previous content. It
 * then builds the source on a background task with progress and cancellation, or waits for
 * BeginLoad, and RenderLoadedContent fills the views once the build succeeds. Selection lives on
 * the nodes; after each change the views are re-read from them and UpdateButtons refreshes the
 * summary strip and raises SelectionChanged. Dependency properties drive a lock overlay, and a
 * static RememberedTab carries the user's tab choice across instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Icons;


namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles
{
    public partial class RestoreFilesControl : UserControl
    {
        // -----------------------------------------------------------------------
        // Dependency properties for the optional "Restore drives" tab
        // -----------------------------------------------------------------------
        public static readonly DependencyProperty DrivesTabHeaderProperty =
            DependencyProperty.Register(nameof(DrivesTabHeader), typeof(string), typeof(RestoreFilesControl),
                new PropertyMetadata(string.Empty, OnDrivesTabHeaderChanged));

        /// <summary>
        /// A null value collapses the drives tab; any other value is hosted in it, shows the tab
        /// and may pre-select it.
        /// </summary>
        public static readonly DependencyProperty DrivesTabContentProperty =
            DependencyProperty.Register(nameof(DrivesTabContent), typeof(object), typeof(RestoreFilesControl),
                new PropertyMetadata(null, OnDrivesTabContentChanged));

        // -----------------------------------------------------------------------
        // Dependency properties for the "is locked / needs unlocking" overlay
        // -----------------------------------------------------------------------
        public static readonly DependencyProperty IsLockedProperty =
            DependencyProperty.Register(nameof(IsLocked), typeof(bool), typeof(RestoreFilesControl),
                new PropertyMetadata(false, OnIsLockedChanged));

        /// <summary>
        /// The four overlay texts share OnLockedTextChanged, which copies all four into the overlay
        /// whenever any one of them changes.
        /// </summary>
        public static readonly DependencyProperty LockedTitleProperty =
            DependencyProperty.Register(nameof(LockedTitle), typeof(string), typeof(RestoreFilesControl),
                new PropertyMetadata(string.Empty, OnLockedTextChanged));

        public static readonly DependencyProperty LockedDescriptionProperty =
            DependencyProperty.Register(nameof(LockedDescription), typeof(string), typeof(RestoreFilesControl),
                new PropertyMetadata(string.Empty, OnLockedTextChanged));

        public static readonly DependencyProperty UnlockButtonTextProperty =
            DependencyProperty.Register(nameof(UnlockButtonText), typeof(string), typeof(RestoreFilesControl),
                new PropertyMetadata(string.Empty, OnLockedTextChanged));

        public static readonly DependencyProperty SecondaryActionTextProperty =
            DependencyProperty.Register(nameof(SecondaryActionText), typeof(string), typeof(RestoreFilesControl),
                new PropertyMetadata(string.Empty, OnLockedTextChanged));

        /// <summary>
        /// Switches the overlay glyph, its template and the brushes between the normal locked look
        /// and the error look.
        /// </summary>
        public static readonly DependencyProperty LockedIsErrorProperty =
            DependencyProperty.Register(nameof(LockedIsError), typeof(bool), typeof(RestoreFilesControl),
                new PropertyMetadata(false, OnLockedIsErrorChanged));

        // -----------------------------------------------------------------------
        // Dependency property for the optional restore-point header (count + date)
        // -----------------------------------------------------------------------
        public static readonly DependencyProperty ShowRestorePointHeaderProperty =
            DependencyProperty.Register(nameof(ShowRestorePointHeader), typeof(bool), typeof(RestoreFilesControl),
                new PropertyMetadata(true, OnShowRestorePointHeaderChanged));

        /// <summary>
        /// This property has no change callback; UpdateSelectionButtons copies it into the clear
        /// button's label and visibility each time the selection summary is refreshed.
        /// </summary>
        public static readonly DependencyProperty ClearSelectionTextProperty =
            DependencyProperty.Register(nameof(ClearSelectionText), typeof(string), typeof(RestoreFilesControl),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Raised from UpdateButtons, after the summary strip has been updated: on Initialize,
        /// after a load finishes, and after every checkbox click, select-all or clear.
        /// </summary>
        public event EventHandler SelectionChanged;
        /// <summary>
        /// Raised by the loading panel's cancel button, after the build token has been cancelled
        /// and both panels hidden.
        /// </summary>
        public event EventHandler LoadingCancelled;
        /// <summary>
        /// The overlay buttons only raise these events; unlocking and any follow-up such as
        /// BeginLoad are left to the host.
        /// </summary>
        public event EventHandler UnlockRequested;
        public event EventHandler SecondaryActionRequested;
        /// <summary>
        /// Raised for every tab change, including selections made by the control itself; only user
        /// picks update RememberedTab.
        /// </summary>
        public event EventHandler SelectedTabChanged;

        /// <summary>
        /// Replaced on each Initialize. Root and every member that reads it yield null, false or an
        /// empty result until a source is set.
        /// </summary>
        private IRestoreFileSource _source;
        private IRestoreFileNode Root => _source?.Root;
        public bool AtLeastOneSelected => Root?.AtLeastOneChildSelected ?? false;

        /// <summary>
        /// Node whose children the explorer grid shows. Null means the root's children are listed.
        /// </summary>
        private IRestoreFileNode CurrentFolder;
        /// <summary>
        /// Sentinel placed as the only child of a folder item that has not been expanded yet;
        /// TreeViewItem_Expanded detects it by reference.
        /// </summary>
        private static readonly object LazyChildPlaceholder = new();
        private IProgress<int> _progress;
        /// <summary>
        /// Cancels the running source build. Initialize and the cancel button cancel it;
        /// ShowDataIsLoading disposes it and sets it to null once loading ends.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// True only right after SelectAll, which disables the Select All button. Any checkbox
        /// click or ClearSelection resets it.
        /// </summary>
        private bool _allExplicitlySelected;
        /// <summary>
        /// Set once the loaded content has been rendered and cleared by Initialize, so BeginLoad
        /// starts at most one render per Initialize.
        /// </summary>
        private bool _contentRendered;

        // Set while the control selects a tab on its own (host pre-selection, restore of the
        // remembered tab). SelectedTabChanged then reports a programmatic selection instead of
        // a user choice.
        private bool _selectingTabInternally;

        /// <summary>
        /// The tab the user left the control on. Set when the user picks a tab and restored on
        /// later pages that support that tab, so the choice persists across pages and across
        /// opening other restore points. Static on purpose: it outlives this control instance.
        /// </summary>
        public static RestoreFilesTab? RememberedTab { get; private set; }

        // -----------------------------------------------------------------------
        // Flat view state: cached once, filtered in memory, loaded incrementally
        // -----------------------------------------------------------------------
        private const int FlatViewPageSize = 500;
        /// <summary>
        /// Every file row collected from the tree by InitFlatView. It holds an empty list while the
        /// collection is still running and null after ClearRenderedContent.
        /// </summary>
        private List<RestoreFileRowViewModel> _flatViewAllFiles;
        /// <summary>
        /// Subset of the cached rows that match the filter. Null means no filter is set, so paging
        /// runs over all cached rows.
        /// </summary>
        private List<RestoreFileRowViewModel> _flatViewFilteredFiles;
        /// <summary>
        /// Number of rows from the current source already shown. Zero makes LoadNextFlatViewPage
        /// start a new collection.
        /// </summary>
        private int _flatViewLoadedCount;
        /// <summary>
        /// Cleared by Initialize and RenderLoadedContent, so the next visit to the flat tab
        /// rebuilds the cache for the new content.
        /// </summary>
        private bool _flatViewInitialized;
        /// <summary>
        /// Cancels the background file collection. It is cancelled by ClearRenderedContent, by
        /// starting a new load and by a new InitFlatView.
        /// </summary>
        private CancellationTokenSource _flatViewCts;
        /// <summary>
        /// Collection bound to the flat grid. It grows page by page and is replaced whenever paging
        /// restarts.
        /// </summary>
        private ObservableCollection<RestoreFileRowViewModel> _flatViewDisplayedItems;
        /// <summary>
        /// While non-null, this text replaces the live selection count in the summary strip; see
        /// SetSelectionSummaryOverride.
        /// </summary>
        private string _overrideSummary;
        private string _overrideSummaryDetail;

        public RestoreFilesControl()
        {
            InitializeComponent();
            // Starts on the tree tab. SelectTabInternally is used so that this default is not
            // taken as a user choice.
            SelectTabInternally(TreeViewTab);
            // Mapping waits for Loaded because only then does the control sit in the host's
            // element tree, where TryFindResource can reach host resources. A later Loaded pass
            // changes nothing, because MapHostIcon skips keys that are already present.
            Loaded += (_, _) => UseHostSearchIcons();
        }

        /// <summary>
        /// Maps the search icons of the host theme (Backup.Search*) onto the control's search
        /// buttons, unless the filter control already defines them. Without host icons the
        /// control keeps its own.
        /// </summary>
        private void UseHostSearchIcons()
        {
            MapHostIcon("CmdSearchPath", "Backup.Search");
            MapHostIcon("FilterResetPath", "Backup.SearchReset");
            MapHostIcon("FilterStopPath", "Backup.SearchStop");
        }

        private void MapHostIcon(string genericKey, string backupKey)
        {
            // A key already defined on the filter control wins, including one copied there by an
            // earlier Loaded pass.
            if (ContentFilterControl.Resources.Contains(genericKey))
            {
                return;
            }

            // Only DataTemplate resources are taken; a missing key or a resource of another type
            // leaves the control's own icon in place.
            if (TryFindResource(backupKey) is DataTemplate hostIcon)
            {
                ContentFilterControl.Resources[genericKey] = hostIcon;
            }
        }

        /// <param name="source">The restore-file source (inventory, index-backed list, …).</param>
        /// <param name="backupInfoText">Display header in the bottom-left corner.</param>
        public void Initialize(IRestoreFileSource source, string backupInfoText)
        {
            // The short overload always starts building the source immediately.
            Initialize(source, backupInfoText, startLoading: true);
        }

        /// <summary>
        /// Configurable-load-job mode: with <paramref name="startLoading"/> = false the caller
        /// triggers the source build later via <see cref="BeginLoad"/> — nothing else is loaded
        /// in advance.
        /// </summary>
        public void Initialize(IRestoreFileSource source, string backupInfoText, bool startLoading)
        {
            // Cancels a build still running for the previous source. Its continuation captured the
            // old token, sees the cancellation and returns without rendering stale content.
            _cts?.Cancel();
            _source = source;
            BackupInfoName.Text = backupInfoText;
            // Resets the per-content flags so that the flat cache, BeginLoad and the select-all
            // state start fresh for the new source.
            _flatViewInitialized = false;
            _allExplicitlySelected = false;
            _contentRendered = false;
            ClearRenderedContent();

            if (startLoading)
            {
                InitFilesFromBackup();
            }
            else
            {
                // Deferred mode shows the empty content area without the loading panel until
                // BeginLoad is called.
                ShowDataIsLoading(false, showContent: true);
            }

            // Refreshes the summary for the new, possibly not yet loaded, Root and tells the host
            // through SelectionChanged.
            UpdateButtons();
        }

        /// <summary>Triggers the source build for an initialized control (no-op while locked).</summary>
        public void BeginLoad()
        {
            // Nothing happens without a source, while the lock overlay is shown, or once content
            // has been rendered.
            if (_source == null || IsLocked || _contentRendered)
            {
                return;
            }

            InitFilesFromBackup();
        }

        /// <summary>
        /// Removes everything the previously loaded restore point left in the control: the
        /// tree nodes with their checked-state, the current folder, the explorer rows, and the
        /// flat-view caches.
        /// </summary>
        private void ClearRenderedContent()
        {
            // Cancelling first keeps a running flat-view collection from writing the old file list
            // back after the clear.
            _flatViewCts?.Cancel();
            FolderTreeView.Items.Clear();
            CurrentFolder = null;
            BackupFileObjectsDataGrid.DataContext = null;
            _flatViewAllFiles = null;
            _flatViewFilteredFiles = null;
            _flatViewLoadedCount = 0;
            _flatViewDisplayedItems = null;
            FlatViewDataGrid.DataContext = null;
            FlatViewLoadingText.Visibility = Visibility.Collapsed;
            FlatViewLoadMoreButton.Visibility = Visibility.Collapsed;
            FlatViewFileCountText.Text = string.Empty;
            // Clearing the applied filters makes ReapplyContentFilter apply any typed filter again
            // to the new content.
            _treeFilterApplied = string.Empty;
            _flatFilterApplied = string.Empty;
        }

        public void ClearSelection()
        {
            // Without loaded children there is nothing to clear, and the views and the host event
            // are left untouched.
            if (Root?.Children == null)
            {
                return;
            }

            using (new WaitCursor())
            {
                // Sets only the root's direct children, iterating over a snapshot of them; the
                // views are afterwards re-read from node state.
                foreach (var child in Root.Children.ToArray())
                {
                    child.IsSelected = false;
                }
            }

            _allExplicitlySelected = false;

            // All three views are refreshed: tree checkboxes from the nodes, explorer rows rebuilt
            // by ListFiles, and flat rows notified of the change.
            RefreshTreeViewCheckBoxes(FolderTreeView.Items);
            ListFiles(CurrentFolder);
            RefreshFlatViewCheckedState();

            UpdateButtons();
        }

        public string DrivesTabHeader
        {
            get => (string)GetValue(DrivesTabHeaderProperty);
            set => SetValue(DrivesTabHeaderProperty, value);
        }

        public object DrivesTabContent
        {
            get => GetValue(DrivesTabContentProperty);
            set => SetValue(DrivesTabContentProperty, value);
        }

        public bool IsLocked
        {
            get => (bool)GetValue(IsLockedProperty);
            set => SetValue(IsLockedProperty, value);
        }

        public string LockedTitle
        {
            get => (string)GetValue(LockedTitleProperty);
            set => SetValue(LockedTitleProperty, value);
        }

        public string LockedDescription
        {
            get => (string)GetValue(LockedDescriptionProperty);
            set => SetValue(LockedDescriptionProperty, value);
        }

        public string UnlockButtonText
        {
            get => (string)GetValue(UnlockButtonTextProperty);
            set => SetValue(UnlockButtonTextProperty, value);
        }

        public string SecondaryActionText
        {
            get => (string)GetValue(SecondaryActionTextProperty);
            set => SetValue(SecondaryActionTextProperty, value);
        }

        public bool LockedIsError
        {
            get => (bool)GetValue(LockedIsErrorProperty);
            set => SetValue(LockedIsErrorProperty, value);
        }

        /// <summary>
        /// Shows or hides the restore-point header above the tabs (number of restore points
        /// for the selected target, date of the selected restore point).
        /// </summary>
        public bool ShowRestorePointHeader
        {
            get => (bool)GetValue(ShowRestorePointHeaderProperty);
            set => SetValue(ShowRestorePointHeaderProperty, value);
        }

        // -----------------------------------------------------------------------
        // Selected tab (host pre-selection and reaction on selection changes)
        // -----------------------------------------------------------------------

        public RestoreFilesTab SelectedTab
        {
            get
            {
                // The drives tab takes precedence; any tab that is neither drives nor the flat
                // view reports TreeView.
                if (DrivesTab.IsSelected)
                {
                    return RestoreFilesTab.Drives;
                }

                return FlatViewTab.IsSelected ? RestoreFilesTab.AllFiles : RestoreFilesTab.TreeView;
            }
            set
            {
                // Asking for Drives while no drives content is hosted keeps the current tab.
                if (value == RestoreFilesTab.Drives && DrivesTab.Visibility != Visibility.Visible)
                {
                    return; // no drives tab hosted → nothing to pre-select
                }

                SelectTabInternally(value == RestoreFilesTab.Drives
                    ? DrivesTab
                    : value == RestoreFilesTab.AllFiles ? FlatViewTab : TreeViewTab);
            }
        }

        /// <summary>
        /// Selects a tab without firing <see cref="SelectedTabChanged"/> — programmatic
        /// selection is not a user choice and must not overwrite the remembered tab.
        /// </summary>
        private void SelectTabInternally(TabItem tab)
        {
            // Saves the previous flag value so that a nested call restores the outer call's state
            // instead of clearing it too early.
            var previous = _selectingTabInternally;
            _selectingTabInternally = true;
            try
            {
                // The tab control's SelectionChanged handler runs while the flag is set, so it
                // raises the event but leaves RememberedTab unchanged.
                tab.IsSelected = true;
            }
            finally
            {
                _selectingTabInternally = previous;
            }
        }

        /// <summary>
        /// Selects the remembered tab if this page supports it. A remembered Drives tab on a
        /// page without a drives tab falls back to the same tab the user would get by default.
        /// </summary>
        public void ApplyRememberedTab()
        {
            // If no tab has been remembered yet, the current tab stays selected.
            if (RememberedTab is not { } tab)
            {
                return;
            }

            // A remembered Drives tab on a page without drives content returns early and keeps the
            // current tab.
            if (tab == RestoreFilesTab.Drives && DrivesTab.Visibility != Visibility.Visible)
            {
                return;
            }

            // Goes through the SelectedTab setter, so this selection counts as internal and does
            // not rewrite RememberedTab.
            SelectedTab = tab;
        }

        private static void OnDrivesTabHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RestoreFilesControl control)
            {
                // A null header becomes an empty string.
                control.DrivesTab.Header = e.NewValue as string ?? string.Empty;
            }
        }

        private static void OnDrivesTabContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RestoreFilesControl control)
            {
                return;
            }

            control.DrivesTabHost.Content = e.NewValue;
            control.DrivesTab.Visibility = e.NewValue == null ? Visibility.Collapsed : Visibility.Visible;
            // Pre-select the drive list (e.g. Restore target drive) — but only while no content
            // tab is active yet; once the control is in use, keep the user's tab choice.
            if (e.NewValue != null && !control.FlatViewTab.IsSelected)
            {
                // The tree tab counts as not yet in use: the constructor selects it, and hosting
                // drive content afterwards switches to the drives tab. Only an active flat view
                // blocks the switch.
                control.SelectTabInternally(control.DrivesTab);
            }
        }

        private static void OnIsLockedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RestoreFilesControl control)
            {
                return;
            }

            var locked = (bool)e.NewValue;
            control.LockedPanel.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            // The tabs are set to Hidden rather than Collapsed, so they keep their layout space
            // behind the overlay.
            control.ViewModeTabControl.Visibility = locked ? Visibility.Hidden : Visibility.Visible;
            if (locked)
            {
                // While locked, the loading panel is hidden and the content grid shown so the
                // overlay is visible even in the middle of a load. Unlocking restores only the
                // overlay and tab visibility; content appears after a later load.
                control.DataIsLoadingPanel.Visibility = Visibility.Collapsed;
                control.MainContentGrid.Visibility = Visibility.Visible;
            }
        }

        private static void OnLockedTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RestoreFilesControl control)
            {
                return;
            }

            control.LockedTitleText.Text = control.LockedTitle;
            control.LockedText.Text = control.LockedDescription;
            control.UnlockButton.Content = control.UnlockButtonText;
            control.SecondaryActionButton.Content = control.SecondaryActionText;
            // An empty secondary text hides that button.
            control.SecondaryActionButton.Visibility = string.IsNullOrEmpty(control.SecondaryActionText)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private static void OnLockedIsErrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RestoreFilesControl control)
            {
                return;
            }

            var isError = (bool)e.NewValue;
            control.LockedGlyph.Content = isError ? "\uE7BA" : "\uE72E";
            // SetResourceReference keeps the template and brushes following resource changes, the
            // same way DynamicResource does.
            control.LockedGlyph.SetResourceReference(ContentTemplateProperty,
                isError ? "Backup.UnlockFailed28" : "Backup.Locked28");
            control.LockedGlyph.SetResourceReference(ForegroundProperty,
                isError ? "StatusWarningBrush" : "TextMutedBrush");
            control.LockedTitleText.SetResourceReference(ForegroundProperty,
                isError ? "StatusErrorDarkBrush" : "TextPrimaryBrush");
        }

        private static void OnShowRestorePointHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RestoreFilesControl control)
            {
                control.RestorePointHeaderPanel.Visibility = (bool)e.NewValue
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void UnlockButton_Click(object sender, RoutedEventArgs e)
        {
            UnlockRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SecondaryActionButton_Click(object sender, RoutedEventArgs e)
        {
            SecondaryActionRequested?.Invoke(this, EventArgs.Empty);
        }

        private void InitFilesFromBackup()
        {
            if (_source == null)
            {
                return;
            }

            // A source that is already built is rendered synchronously, without a background task.
            if (_source.IsAlreadyLoaded)
            {
                ShowDataIsLoading(false, showContent: true);
                RenderLoadedContent();
                return;
            }

            // Shows the loading panel and hides the content. ShowDataIsLoading also cancels any
            // flat-view collection for the old tree.
            ShowDataIsLoading(true, false);
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Progress is created on the UI thread, so the callback runs there. Only non-negative
            // values above the current bar value are shown: after a report of 40, a report of 35
            // leaves the bar at 40.
            _progress = new Progress<int>(p =>
            {
                if (p >= 0 && p > ProgressAll_Bar.Value)
                {
                    ProgressAll_Percent_Text.Text = $"{p}%";
                    ProgressAll_Bar.Value = p;
                }
            });
            // The task and its continuation work with locals, so a later Initialize that replaces
            // the fields does not redirect this build.
            var progress = _progress;
            var source = _source;

            // The build runs on the thread pool and the continuation on the UI context captured
            // here. Passing CancellationToken.None makes the continuation always run, and it
            // checks cancellation itself.
            Task.Run(() => { source.Build(progress, token); }, token)
                .ContinueWith(task =>
                {
                    // A cancelled build, or one cancelled after it finished, leaves the UI
                    // untouched; the code that cancelled it has already set the panels.
                    if (task.IsCanceled || token.IsCancellationRequested)
                    {
                        return;
                    }

                    if (task.IsFaulted)
                    {
                        // ShowDataIsLoading collapses the error panel, so ShowScanError must run
                        // after it for the error to stay visible.
                        ShowDataIsLoading(false, false);
                        ShowScanError(task.Exception?.GetBaseException());
                        return;
                    }

                    ShowDataIsLoading(false, showContent: true);
                    RenderLoadedContent();
                    UpdateButtons();
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Shows a failed scan inside the data-loading panel instead of an empty tree.</summary>
        private void ShowScanError(Exception exception)
        {
            // The log gets the full exception text, while the panel shows only its message.
            Internals.Log?.Error($"RestoreFilesControl: scanning the backup contents failed: {exception}");

            // A null exception gives an empty detail, and the detail line is then collapsed.
            var detail = exception?.Message;
            ScanErrorDetailText.Text = detail ?? string.Empty;
            ScanErrorDetailText.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
            ScanErrorPanel.Visibility = Visibility.Visible;
        }

        private void ScanErrorRetryButton_Click(object sender, RoutedEventArgs e)
        {
            // A retry goes through the whole load path again, including the shortcut for an
            // already loaded source.
            ScanErrorPanel.Visibility = Visibility.Collapsed;
            InitFilesFromBackup();
        }

        /// <summary>
        /// Fills the tree, the explorer and (if it is the visible tab) the flat view from the
        /// loaded source — in configurable-load-job mode, this is the deferred part that runs
        /// when the cached file list is ready (or immediately, if it already is).
        /// </summary>
        private void RenderLoadedContent()
        {
            // Set first so that BeginLoad cannot trigger a second render.
            _contentRendered = true;
            PopulateTreeView();
            // Passing Root rather than null makes CurrentFolder the root node itself.
            ListFiles(Root);
            // PopulateTreeView reset the tree to its unfiltered state, so a filter typed before
            // the content existed still needs applying to it.
            _treeFilterApplied = string.Empty;

            // Forces the flat cache to be rebuilt: right away if the flat tab is showing,
            // otherwise on its next visit through the tab selection handler.
            _flatViewInitialized = false;
            if (FlatViewTab.IsSelected)
            {
                InitFlatView();
            }
            else
            {
                // On the tree tab a non-empty filter now differs from the empty applied value and
                // is applied; an empty filter leaves the freshly built tree as it is. On the
                // drives tab nothing happens.
                ReapplyContentFilter();
            }
        }

        private void DataIsLoadingCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling the token makes the build continuation return early. Both panels stay
            // hidden afterwards, so no content is shown until the host reloads.
            _cts?.Cancel();
            ShowDataIsLoading(false, false);
            LoadingCancelled?.Invoke(this, EventArgs.Empty);
        }

        private void ShowDataIsLoading(bool isLoading, bool showContent)
        {
            DataIsLoadingPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            MainContentGrid.Visibility = showContent ? Visibility.Visible : Visibility.Collapsed;
            // Every change of the loading state hides the scan error panel.
            ScanErrorPanel.Visibility = Visibility.Collapsed;
            if (!isLoading)
            {
                // Once loading ends, the build token source is disposed and released, so a later
                // Initialize finds no source to cancel.
                _cts?.Dispose();
                _cts = null;
            }
            else
            {
                // Starting a load cancels the flat-view collection that is walking the old tree.
                _flatViewCts?.Cancel();
            }
        }

        // -----------------------------------------------------------------------
        // Tree view  (left panel)
        // -----------------------------------------------------------------------

        private void PopulateTreeView()
        {
            FolderTreeView.Items.Clear();
            if (Root?.Children == null)
            {
                return;
            }

            // Only folders and volumes go into the tree; files appear only in the explorer grid
            // and the flat view.
            foreach (var child in Root.Children.Where(c => c.IsFolder || c.IsVolume))
            {
                var item = AddTreeViewItem(FolderTreeView.Items, child);
                // Setting IsExpanded raises Expanded, and AddTreeViewItem has already attached the
                // handler, so the first level below each top item is built at once.
                item.IsExpanded = true;
            }
        }

        private TreeViewItem AddTreeViewItem(ItemCollection parent, IRestoreFileNode node)
        {
            // The node is stored in the Tag of both the item and its checkbox; every later lookup
            // goes through these Tags.
            var tvi = new TreeViewItem { Tag = node };
            parent.Add(tvi);

            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // RefreshTreeViewCheckBoxes expects this layout: a StackPanel header holding a
            // CheckBox whose Tag is the node.
            var checkbox = new CheckBox
            {
                IsChecked = node.IsSelected,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                Style = (Style)FindResource("SF_CheckBoxStyle"),
                Tag = node
            };
            checkbox.Click += TreeViewCheckBox_Click;
            panel.Children.Add(checkbox);

            var icon = new System.Windows.Controls.Image { Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0) };
            icon.Source = node.IsVolume ? IconHelper.GetDefaultDriveIcon() : IconHelper.GetDefaultFolderIcon();
            panel.Children.Add(icon);

            var text = new TextBlock
            {
                Text = node.Name,
                FontWeight = node.IsVolume ? FontWeights.SemiBold : FontWeights.Normal
            };
            panel.Children.Add(text);

            tvi.Header = panel;

            // Insert a placeholder so the expand arrow is shown (lazy loading)
            if (node.IsFolder || node.IsVolume)
            {
                // Every folder and volume gets the placeholder, even an empty one. On its first
                // expansion such a folder is left with no items, and its expand arrow disappears.
                tvi.Items.Add(LazyChildPlaceholder);
                tvi.Expanded += TreeViewItem_Expanded;
            }

            return tvi;
        }

        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            if (sender is not TreeViewItem tvi)
            {
                return;
            }

            if (tvi.Tag is not IRestoreFileNode node)
            {
                return;
            }

            // Runs only on the first expansion, while the placeholder is the single item. Later
            // expansions find real items, or none, and leave them as they are.
            if (tvi.Items.Count == 1 && tvi.Items[0] == LazyChildPlaceholder)
            {
                tvi.Items.Clear();
                // A node whose Children is null ends up with no items.
                if (node.Children != null)
                {
                    foreach (var child in node.Children.Where(c => c.IsFolder || c.IsVolume))
                    {
                        AddTreeViewItem(tvi.Items, child);
                    }
                }
            }
        }

        private void FolderTreeView_SelectedItemChanged(object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is TreeViewItem tvi && tvi.Tag is IRestoreFileNode node)
            {
                // Selecting a tree item lists that node's children in the explorer grid.
                ListFiles(node);
            }
        }

        private void TreeViewCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Any individual click ends the select-all state, so Select All becomes enabled again.
            _allExplicitlySelected = false;
            if (sender is CheckBox cb && cb.Tag is IRestoreFileNode node)
            {
                // A null (indeterminate) checkbox state counts as unchecked.
                node.IsSelected = cb.IsChecked ?? false;
                // Every built checkbox in the tree is re-read from its node, not just the one that
                // was clicked.
                RefreshTreeViewCheckBoxes(FolderTreeView.Items);
            }

            UpdateButtons();

            // The explorer rows mirror the checked state of the tree nodes — refresh them,
            // otherwise selecting files via the tree tab would leave the list unchecked.
            ListFiles(CurrentFolder);
        }

        private void RefreshTreeViewCheckBoxes(ItemCollection items)
        {
            foreach (var item in items)
            {
                // The placeholder under unexpanded items is skipped by this type check; their
                // checkboxes are created later with the node's current state.
                if (item is not TreeViewItem tvi) continue;
                if (tvi.Header is StackPanel sp)
                {
                    foreach (var child in sp.Children)
                    {
                        if (child is CheckBox cb && cb.Tag is IRestoreFileNode node)
                        {
                            cb.IsChecked = node.IsSelected;
                        }
                    }
                }

                RefreshTreeViewCheckBoxes(tvi.Items);
            }
        }

        /// <summary>
        /// Last trimmed filter text applied to the tree and to the flat view. ReapplyContentFilter
        /// compares the current text with these values to skip repeated work.
        /// </summary>
        private string _treeFilterApplied = string.Empty;
        private string _flatFilterApplied = string.Empty;

        private void ApplyTreeListFilter()
        {
            var filter = ContentFilterControl.FilterText.Trim();
            _treeFilterApplied = filter;

            // An empty filter rebuilds the tree from the nodes. This brings back items an earlier
            // filter collapsed and resets expansion to the top level.
            if (string.IsNullOrEmpty(filter))
            {
                PopulateTreeView();
            }
            else
            {
                // All top-level items are TreeViewItems, because PopulateTreeView adds nothing
                // else.
                foreach (TreeViewItem tvi in FolderTreeView.Items)
                {
                    FilterTreeViewItem(tvi, filter);
                }
            }

            // The explorer rows are rebuilt from CurrentFolder first and then narrowed by name
            // below.
            ListFiles(CurrentFolder);

            // Also filter the explorer rows of the current folder
            if (!string.IsNullOrEmpty(filter) &&
                BackupFileObjectsDataGrid.DataContext is ObservableCollection<RestoreFileRowViewModel> rows)
            {
                var filtered = new ObservableCollection<RestoreFileRowViewModel>();
                foreach (var row in rows)
                {
                    // Case-insensitive substring match on the row name: the filter "rep" keeps
                    // "Report.docx" and "prepare.txt". A row with a null name is dropped.
                    if (row.Name?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        filtered.Add(row);
                    }
                }

                BackupFileObjectsDataGrid.DataContext = filtered;
            }
        }

        private void ContentFilter_ApplyFilter(object sender, RoutedEventArgs e)
        {
            ReapplyContentFilter();
        }

        /// <summary>
        /// Re-runs the content filter on the visible content tab (explorer + tree filter,
        /// flat-view filter). Other tabs are left untouched; a filter changed on another
        /// tab takes effect when that tab is reopened.
        /// </summary>
        private void ReapplyContentFilter()
        {
            var filter = ContentFilterControl.FilterText.Trim();
            // Only the tree and flat tabs have cases; on the drives tab nothing happens. If the
            // tree filter applied was "abc" and the text is still "abc", nothing runs; changing it
            // to "abcd" applies it again.
            switch (SelectedTab)
            {
                case RestoreFilesTab.TreeView when filter != _treeFilterApplied:
                    ApplyTreeListFilter();
                    break;
                case RestoreFilesTab.AllFiles when filter != _flatFilterApplied:
                    ApplyFlatViewFilter();
                    break;
            }
        }

        private bool FilterTreeViewItem(TreeViewItem item, string filter)
        {
            // A folder not expanded yet gets its children first, so that the filter sees them.
            TreeViewItem_Expanded(item, null);

            // Filtering is depth-first: an item stays visible if its own name matches or any
            // descendant does. With the filter "log", Data/App/logs keeps Data and App visible
            // even though their names do not match.
            var anyChildVisible = false;
            foreach (var child in item.Items)
            {
                if (child is TreeViewItem tvi && FilterTreeViewItem(tvi, filter))
                {
                    anyChildVisible = true;
                }
            }

            var name = (item.Tag as IRestoreFileNode)?.Name ?? item.Tag?.ToString() ?? "";
            var match = name.Contains(filter, StringComparison.OrdinalIgnoreCase) || anyChildVisible;
            // Only Visibility is changed; expansion state is left as it is.
            item.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            return match;
        }

        // -----------------------------------------------------------------------
        // Explorer list  (right panel)
        // -----------------------------------------------------------------------

        private void ListFiles(IRestoreFileNode currentFolder)
        {
            // Each call builds new row view models from the nodes, which is how the explorer rows
            // pick up the current checked state. A null folder lists the root's children, and
            // CurrentFolder stays null.
            CurrentFolder = currentFolder;
            var children = currentFolder == null ? Root?.Children : currentFolder.Children;
            var result = new List<RestoreFileRowViewModel>();
            if (children != null)
            {
                foreach (var child in children.ToArray())
                {
                    result.Add(new RestoreFileRowViewModel(child));
                }
            }

            // Explorer-Standard: Ordner vor Dateien, alphabetisch
            result.Sort(new RestoreFileRowComparer(ListSortDirection.Ascending, "FullPath"));

            // Replacing the DataContext discards any name-filtered set shown before.
            BackupFileObjectsDataGrid.DataContext = new ObservableCollection<RestoreFileRowViewModel>(result);
        }

        private void BackupFileObjectsDataGrid_MouseDoubleClick(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicking a folder with children moves the explorer into it without changing
            // the tree selection; empty folders and files are ignored.
            if (BackupFileObjectsDataGrid.SelectedItem is RestoreFileRowViewModel row &&
                row.IsFolder && row.ChildrenCount > 0)
            {
                ListFiles(row.Node);
            }
        }

        // Checkbox in the DataGrid – keep tree view state in sync
        private void DataGrid_SelectedCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The select-all state ends, and the tree checkboxes are re-read from their nodes
            // after the row changes.
            _allExplicitlySelected = false;
            if (sender is CheckBox cb && cb.DataContext is RestoreFileRowViewModel row)
            {
                row.IsSelected = cb.IsChecked ?? false;
                RefreshTreeViewCheckBoxes(FolderTreeView.Items);
            }

            UpdateButtons();
        }

        // -----------------------------------------------------------------------
        // View mode tabs
        // -----------------------------------------------------------------------

        private void ViewModeTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source != ViewModeTabControl)
            {
                return; // nested selection-changed events bubble up – ignore
            }

            // Returns while the named tabs are not all connected yet.
            if (DrivesTab == null || TreeViewTab == null || FlatViewTab == null)
            {
                return;
            }

            // Restore-target filter applies to tree ("all contents") and flat view; the drive
            // list is a pre-selection and stays unfiltered.
            ContentFilterControl.Visibility = SelectedTab == RestoreFilesTab.Drives
                ? Visibility.Collapsed : Visibility.Visible;

            // The first visit to the flat tab after a reset builds the cache. Any other tab change
            // only reapplies the filter, which does nothing if the text is unchanged.
            if (FlatViewTab.IsSelected && !_flatViewInitialized)
            {
                InitFlatView();
            }
            else
            {
                ReapplyContentFilter();
            }

            // Only remember tabs the user picked — on an initial load the control selects the
            // default tab before IsLoaded is raised, so that pass-through selection is skipped.
            if (IsLoaded && !_selectingTabInternally)
            {
                RememberedTab = SelectedTab;
            }

            // Raised for internal selections too.
            SelectedTabChanged?.Invoke(this, EventArgs.Empty);
        }

        // -----------------------------------------------------------------------
        // Flat view  (all restorable files with relative path)
        // -----------------------------------------------------------------------

        private void InitFlatView()
        {
            // Without a Root the flag stays false, so the next visit to the flat tab tries again.
            if (Root == null)
            {
                return;
            }

            // The flag is set before the collection finishes, so switching away and back does not
            // restart it.
            _flatViewInitialized = true;
            _flatViewAllFiles = new List<RestoreFileRowViewModel>();
            _flatViewLoadedCount = 0;
            _flatViewDisplayedItems = null;
            FlatViewLoadingText.Visibility = Visibility.Visible;
            FlatViewLoadMoreButton.Visibility = Visibility.Collapsed;
            FlatViewFileCountText.Text = "";

            // A previous collection is cancelled before a new token is created.
            _flatViewCts?.Cancel();
            _flatViewCts = new CancellationTokenSource();
            var token = _flatViewCts.Token;
            var root = Root;

            // The tree walk runs off the UI thread.
            Task.Run(() =>
            {
                var result = new List<RestoreFileRowViewModel>();
                CollectAllFilesRecursive(root, result, token);
                return result;
            }, token).ContinueWith(task =>
            {
                if (task.IsCanceled || token.IsCancellationRequested)
                {
                    return;
                }

                // The new cache replaces the old state, and paging restarts from zero.
                _flatViewAllFiles = task.Result;
                _flatViewFilteredFiles = null;
                _flatViewLoadedCount = 0;
                _flatViewDisplayedItems = null;
                FlatViewLoadingText.Visibility = Visibility.Collapsed;
                // Apply the (possibly already typed) filter to the freshly cached list
                ApplyFlatViewFilter();
            }, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Depth-first in the nodes' own order, with no sorting: a root holding C:\Docs\a.txt and
        /// C:\b.txt yields a.txt and then b.txt. Only files are added; folders and volumes are
        /// descended into, and any other node kind is skipped.
        /// </summary>
        private static void CollectAllFilesRecursive(IRestoreFileNode parent,
            List<RestoreFileRowViewModel> result, CancellationToken token)
        {
            if (parent.Children == null)
            {
                return;
            }

            foreach (var child in parent.Children.ToArray())
            {
                // Cancellation is checked before each child, so a cancelled walk returns a partial
                // list.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                if (child.IsFile)
                {
                    result.Add(new RestoreFileRowViewModel(child));
                }
                else if (child.IsFolder || child.IsVolume)
                {
                    CollectAllFilesRecursive(child, result, token);
                }
            }
        }

        private void LoadNextFlatViewPage()
        {
            // Pages over the filtered list when a filter is set, otherwise over all cached rows.
            var source = _flatViewFilteredFiles ?? _flatViewAllFiles;
            if (source == null)
            {
                return;
            }

            // With 500 rows loaded and 1234 in the source, this page ends at 1000; the next page
            // ends at 1234, and the load-more button is then hidden.
            var pageEnd = Math.Min(_flatViewLoadedCount + FlatViewPageSize, source.Count);

            // Starting from zero creates and binds a new collection, so rows from an earlier
            // filter or cache are dropped.
            if (_flatViewDisplayedItems == null || _flatViewLoadedCount == 0)
            {
                _flatViewDisplayedItems = new ObservableCollection<RestoreFileRowViewModel>();
                FlatViewDataGrid.DataContext = _flatViewDisplayedItems;
            }

            for (var i = _flatViewLoadedCount; i < pageEnd; i++)
            {
                _flatViewDisplayedItems.Add(source[i]);
            }

            _flatViewLoadedCount = pageEnd;

            var hasMore = _flatViewLoadedCount < source.Count;
            FlatViewLoadMoreButton.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;
            // The count text reports the rows loaded so far, not the total number of matches.
            FlatViewFileCountText.Text = string.Format(Properties.Resources.FileRestoreSelection_FlatViewFileCount, _flatViewLoadedCount);
        }

        private void FlatViewLoadMore_Click(object sender, RoutedEventArgs e)
        {
            LoadNextFlatViewPage();
        }

        private void ApplyFlatViewFilter()
        {
            // A deferred lazy load repopulates the flat view when its file list is ready — at
            // that point the content filter must already be applied to that list, or the first
            // page shows everything until the filter is typed again.
            var filter = ContentFilterControl.FilterText.Trim();

            // While the cache is null the applied filter is not recorded, so ReapplyContentFilter
            // still sees a difference and retries later.
            if (_flatViewAllFiles == null)
            {
                return;
            }

            _flatFilterApplied = filter;

            if (string.IsNullOrEmpty(filter))
            {
                _flatViewFilteredFiles = null;
            }
            else
            {
                // Matches against the full path, case-insensitively, so "docs" keeps every file
                // below any folder whose name contains it.
                _flatViewFilteredFiles = _flatViewAllFiles
                    .Where(f => f.FullPath.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // Paging restarts so the first page of the new source replaces the grid's contents.
            _flatViewLoadedCount = 0;
            _flatViewDisplayedItems = null;
            LoadNextFlatViewPage();
        }

        // Flat-View-Checkbox geklickt
        private void FlatViewCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Ends the select-all state; a null checkbox state counts as unchecked.
            _allExplicitlySelected = false;
            if (sender is CheckBox cb && cb.DataContext is RestoreFileRowViewModel row)
            {
                row.IsSelected = cb.IsChecked ?? false;
            }

            UpdateButtons();
        }

        // -----------------------------------------------------------------------
        // Select all
        // -----------------------------------------------------------------------

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            SelectAll();
        }

        /// <summary>
        /// Mirrors ClearSelection: sets only the root's direct children, then keeps Select All
        /// disabled until the next individual click or clear.
        /// </summary>
        public void SelectAll()
        {
            if (Root?.Children == null)
            {
                return;
            }

            using (new WaitCursor())
            {
                foreach (var child in Root.Children.ToArray())
                {
                    child.IsSelected = true;
                }
            }

            _allExplicitlySelected = true;
            RefreshTreeViewCheckBoxes(FolderTreeView.Items);
            ListFiles(CurrentFolder);
            RefreshFlatViewCheckedState();
            UpdateButtons();
        }

        /// <summary>
        /// Flat rows are reused rather than rebuilt, so only the rows already paged in are
        /// notified; rows not paged in yet are not touched.
        /// </summary>
        private void RefreshFlatViewCheckedState()
        {
            if (_flatViewDisplayedItems == null)
            {
                return;
            }

            foreach (var row in _flatViewDisplayedItems)
            {
                row.RaiseIsSelectedChanged();
            }
        }

        // -----------------------------------------------------------------------
        // Buttons & Auswahl-Zusammenfassung
        // -----------------------------------------------------------------------

        private void UpdateButtons()
        {
            // The summary is updated first, so handlers of SelectionChanged see the strip and the
            // buttons already refreshed.
            UpdateSelectionSummary();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Temporarily replaces the selection strip's text, e.g. to show which target
        /// contains the highlighted item while a preview is active. Pass <c>null</c> to
        /// restore the live selection summary. Enabled/disabled state of the action buttons
        /// is always refreshed from the actual selection.
        /// </summary>
        /// <param name="summary">Replacement for the left part of the strip, or <c>null</c> to restore the live summary.</param>
        /// <param name="detail">Optional replacement for the size part.</param>
        public void SetSelectionSummaryOverride(string summary, string detail = null)
        {
            // The override lasts until this is called with a null summary. Every selection update
            // keeps showing it, and no SelectionChanged is raised here.
            _overrideSummary = summary;
            _overrideSummaryDetail = detail;
            UpdateSelectionSummary();
        }

        /// <summary>Label of the header action for clearing the selection (set by the host).</summary>
        public string ClearSelectionText
        {
            get => (string)GetValue(ClearSelectionTextProperty);
            set => SetValue(ClearSelectionTextProperty, value);
        }

        private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            ClearSelection();
        }

        private void UpdateSelectionSummary()
        {
            // Without a source the count is zero and the size is zero.
            var selected = Root?.AllSelectedChildren ?? Array.Empty<IRestoreFileNode>();
            var totalBytes = Root?.ChildrenFilesLengthEnabled ?? 0L;
            var count = selected.Count;

            // The buttons follow the real selection count even while override text is shown.
            UpdateSelectionButtons(count);

            string countText;
            string sizeText;
            if (_overrideSummary != null)
            {
                countText = _overrideSummary;
                sizeText = _overrideSummaryDetail ?? string.Empty;
            }
            else if (count > 0)
            {
                // For example, 3 selected nodes give the ItemsSelected text formatted with 3, plus
                // the enabled file length converted to a size string with 2 decimals.
                countText = string.Format(Properties.Resources.FileRestoreSelection_ItemsSelected, count);
                sizeText = Converter.ConvertBytes((ulong)totalBytes, 2, false) ?? string.Empty;
            }
            else
            {
                countText = Properties.Resources.FileRestoreSelection_NoSelection;
                sizeText = string.Empty;
            }

            // The separator and the size are hidden together whenever the size text is empty: with
            // no selection, or with an override that has no detail.
            var hasSize = !string.IsNullOrEmpty(sizeText);
            SelectionCountText.Text = countText;
            SelectionSizeText.Text = sizeText;
            SelectionSeparatorText.Visibility = hasSize ? Visibility.Visible : Visibility.Collapsed;
            SelectionSizeText.Visibility = hasSize ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateSelectionButtons(int selectedCount)
        {
            // Select All is enabled when the root has children and the select-all state is not
            // set. Clear is enabled only while something is selected.
            var hasContent = Root?.Children?.Any() == true;
            SelectAllButton.IsEnabled = hasContent && !_allExplicitlySelected;
            ClearSelectionButton.Content = ClearSelectionText;
            ClearSelectionButton.Visibility = string.IsNullOrEmpty(ClearSelectionText)
                ? Visibility.Collapsed : Visibility.Visible;
            ClearSelectionButton.IsEnabled = selectedCount > 0;
        }
    }
}
