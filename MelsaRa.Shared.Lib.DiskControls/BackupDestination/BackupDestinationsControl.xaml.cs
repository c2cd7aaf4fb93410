using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.Shared.Lib.DiskControls.Properties;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    /// <summary>
    /// Shows backup destinations and handles adding, editing, removing and prioritising them.
    /// </summary>
    public partial class BackupDestinationsControl : UserControl
    {
        public static readonly DependencyProperty ShowPrimaryFeatureProperty =
            DependencyProperty.Register(
                nameof(ShowPrimaryFeature),
                typeof(bool),
                typeof(BackupDestinationsControl),
                new PropertyMetadata(true, null, CoerceShowPrimaryFeature));

        private readonly IBackupDestinationService _service;
        private readonly IBackupDestinationEnvironment _environment;
        private readonly ObservableCollection<BackupDestinationItemViewModel> _items =
            new ObservableCollection<BackupDestinationItemViewModel>();
        private readonly HashSet<string> _drivesStoredHere =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private Point _dragStartPoint;
        private int _dragSourceIndex = -1;
        private bool _enablePriorityUi = true;
        private IReadOnlyList<BackupDestinationType> _allowedTypes;
        private bool _enableSelection;
        private string _selectedDestinationId;
        private long _estimatedBackupSize;
        private bool _updatingAddTilePlacement;
        private VolumeChangeWatcher _volumeWatcher;

        /// <summary>Raised after the stored destinations have been changed and saved.</summary>
        public event EventHandler DestinationsChanged;

        /// <summary>The destination types offered when adding or editing a destination.</summary>
        public IReadOnlyList<BackupDestinationType> AllowedTypes
        {
            get { return _allowedTypes; }
            set { _allowedTypes = value; UpdateAddCardSubtitle(); }
        }

        private void UpdateAddCardSubtitle()
        {
            var types = BackupDestinationFeatures.Narrow(_allowedTypes);
            AddCardSubtitleText.Text =
                types.Count == 4 ? Properties.Resources.BackupDestinations_AddCardSubtitle
                : types.Count == 1 && types[0] == BackupDestinationType.LocalFolder
                    ? Properties.Resources.BackupDestinations_Type_LocalFolder_Desc
                : types.Count == 2
                  && types.Contains(BackupDestinationType.LocalFolder)
                  && types.Contains(BackupDestinationType.NetworkShare)
                    ? Properties.Resources.BackupDestinations_AddCardSubtitle_NoCloud
                    : string.Join(", ", types.Select(BackupDestinationItemViewModel.GetTypeDisplay));
        }

        /// <summary>
        /// Whether the priority controls (the order badges, up/down changes and drag-to-reorder)
        /// are offered.
        ///
        /// Turning this off hides them but keeps the stored order.
        ///
        /// Overridden by <see cref="BackupDestinationFeatures.MultipleDestinations"/>:
        /// with several destinations not offered there can be no priority to show, so the badges and
        /// reorder controls stay hidden whatever this requests.
        /// </summary>
        public bool EnablePriorityUi
        {
            get { return _enablePriorityUi && BackupDestinationFeatures.MultipleDestinations; }
            set { _enablePriorityUi = value; ApplyPriorityUi(); }
        }

        private void ApplyPriorityUi()
        {
            PriorityHeaderText.Visibility = EnablePriorityUi
                ? Visibility.Visible
                : Visibility.Collapsed;
            LoadDestinations();
        }

        /// <summary>
        /// Whether each destination can be picked as the current selection.
        /// </summary>
        public bool EnableSelection
        {
            get { return _enableSelection; }
            set { _enableSelection = value; LoadDestinations(); }
        }

        /// <summary>The Id of the destination marked as chosen, or <c>null</c> for none.</summary>
        public string SelectedDestinationId
        {
            get { return _selectedDestinationId; }
            set
            {
                _selectedDestinationId = value;
                foreach (var item in _items)
                    item.IsSelected = item.Id == value;
            }
        }

        /// <summary>
        /// Raised when the user picks a destination in the list, or adds one,
        /// while <see cref="EnableSelection"/> is on.
        /// </summary>
        public event EventHandler<BackupDestination> DestinationSelected;

        /// <summary>
        /// Raised when the chosen destination is no longer in the list, after the control has cleared
        /// <see cref="SelectedDestinationId"/>.
        /// </summary>
        public event EventHandler SelectionCleared;

        /// <summary>
        /// Whether drives that appear while the control is shown are stored as
        /// destinations straight away, instead of only being offered as candidates.
        /// Fixed disks are never stored this way.
        /// </summary>
        public bool AutoAddDetectedDrives { get; set; }

        /// <summary>
        /// The number of bytes the backup is expected to occupy, used to rank
        /// candidate drives by whether they have room for it.
        /// </summary>
        public long EstimatedBackupSize
        {
            get { return _estimatedBackupSize; }
            set
            {
                if (_estimatedBackupSize == value)
                    return;

                _estimatedBackupSize = value;
                LoadDestinations();
            }
        }

        /// <summary>
        /// Keeps <see cref="ShowPrimaryFeature"/> off while multiple destinations are not available.
        /// </summary>
        private static object CoerceShowPrimaryFeature(DependencyObject d, object baseValue)
        {
            return (bool)baseValue && BackupDestinationFeatures.MultipleDestinations;
        }

        public bool ShowPrimaryFeature
        {
            get { return (bool)GetValue(ShowPrimaryFeatureProperty); }
            set { SetValue(ShowPrimaryFeatureProperty, value); }
        }

        public BackupDestinationsControl(
            IBackupDestinationService service,
            IBackupDestinationEnvironment environment)
        {
            InitializeComponent();
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));

            DestinationsList.ItemsSource = _items;

            PriorityHeaderText.Visibility = EnablePriorityUi
                ? Visibility.Visible
                : Visibility.Collapsed;
            UpdateAddCardSubtitle();
            CoerceValue(ShowPrimaryFeatureProperty);

            DestinationsList.PreviewMouseLeftButtonDown += DestinationsList_PreviewMouseLeftButtonDown;
            DestinationsList.PreviewMouseMove += DestinationsList_PreviewMouseMove;
            DestinationsList.Drop += DestinationsList_Drop;
            DestinationsList.DragOver += DestinationsList_DragOver;
            DestinationsList.MouseLeftButtonUp += DestinationsList_MouseLeftButtonUp;

            _volumeWatcher = new VolumeChangeWatcher(this, ReloadAfterDeviceChange);

            LoadDestinations();
        }

        /// <summary>
        /// Re-reads the destinations from the service. Call this after the stored
        /// destinations have changed elsewhere.
        /// </summary>
        public void Refresh()
        {
            LoadDestinations();
        }

        /// <summary>
        /// Re-evaluates where the Add card is placed whenever the scroll extent or viewport changes.
        /// </summary>
        private void ListScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateAddTilePlacement();
        }

        /// <summary>
        /// Moves the Add card between inline-after-the-cards and the pinned footer,
        /// whichever the cards' fit calls for.
        ///
        /// While detached the footer takes its space out of the ScrollViewer's
        /// viewport, so the test against the ExtentHeight adds the footer's height
        /// back in; this keeps the placement stable instead of oscillating across the threshold.
        /// </summary>
        private void UpdateAddTilePlacement()
        {
            if (_updatingAddTilePlacement)
                return;

            bool detached = AddTileFooter.Visibility == Visibility.Visible;
            bool overflows = detached
                ? ListScroll.ExtentHeight + AddTileFooter.ActualHeight > ListScroll.ViewportHeight
                : ListScroll.ScrollableHeight > 0;

            if (overflows == detached)
                return;

            _updatingAddTilePlacement = true;
            try
            {
                if (overflows)
                {
                    AddTileInlineHost.Child = null;
                    AddTileFooterHost.Child = AddTile;
                    AddTileFooter.Visibility = Visibility.Visible;
                }
                else
                {
                    AddTileFooter.Visibility = Visibility.Collapsed;
                    AddTileFooterHost.Child = null;
                    AddTileInlineHost.Child = AddTile;
                }
            }
            finally
            {
                _updatingAddTilePlacement = false;
            }
        }

        /// <summary>
        /// Scrolls a destination's card into view once the list has been laid out again.
        /// </summary>
        private void BringDestinationIntoView(string destinationId)
        {
            BackupDestinationItemViewModel item =
                _items.FirstOrDefault(i => i.Id == destinationId);
            if (item == null)
                return;

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
            {
                if (DestinationsList.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container)
                    container.BringIntoView();
            }));
        }

        /// <summary>
        /// Re-reads the list after a volume has arrived or gone. Candidates that were not
        /// listed before are the arrived drives; when <see cref="AutoAddDetectedDrives"/> is on
        /// they are stored, and the first of them is brought into view.
        /// </summary>
        private void ReloadAfterDeviceChange()
        {
            var knownCandidates = new HashSet<string>(
                _items.Where(i => !i.IsConfigured).Select(i => i.Id),
                StringComparer.OrdinalIgnoreCase);

            LoadDestinations();

            var arrived = _items
                .Where(i => !i.IsConfigured && !knownCandidates.Contains(i.Id))
                .ToList();
            if (arrived.Count == 0)
                return;

            var target = arrived[0].Id;

            if (AutoAddDetectedDrives)
            {
                var added = StoreArrivedDrives(arrived);
                if (added != null)
                {
                    LoadDestinations();
                    target = added;
                }
            }

            BringDestinationIntoView(target);
        }

        /// <summary>
        /// Stores every arrived drive that is not a fixed disk as a configured destination
        /// and returns the Id of the first one stored, or <c>null</c> if none was.
        /// </summary>
        private string StoreArrivedDrives(List<BackupDestinationItemViewModel> arrived)
        {
            string firstStoredId = null;

            foreach (var item in arrived)
            {
                var candidate = item.Model;
                if (KindOf(candidate) == DestinationDriveKind.Fixed)
                    continue;

                // A copy, without the measured space figures.
                var added = new BackupDestination
                {
                    Name = candidate.Name,
                    PathOrUri = candidate.PathOrUri,
                    Type = candidate.Type
                };

                _service.Add(added);
                _drivesStoredHere.Add(added.Id);
                firstStoredId ??= added.Id;
            }

            if (firstStoredId != null)
                SaveAndNotify();

            return firstStoredId;
        }

        private void SaveAndNotify()
        {
            _service.SaveChanges();
            DestinationsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The window this control sits in, for its dialogs to be displayed over.
        /// </summary>
        private Window OwnerWindow => Window.GetWindow(this);

        private void LoadDestinations()
        {
            _items.Clear();

            // Cached portable-device lookups are dropped so each reload reads them afresh.
            VolumeSecurity.InvalidatePortableCache();

            foreach (var destination in OrderForDisplay(_service.GetAll()))
            {
                var vm = new BackupDestinationItemViewModel(destination);
                vm.SetPrimaryCommand = new RelayCommand(() => SetPrimary(vm));
                vm.EditCommand = new RelayCommand(() => Edit(vm));
                vm.RemoveCommand = new RelayCommand(() => Remove(vm));
                vm.MoveUpCommand = new RelayCommand(() => MoveUp(vm));
                vm.MoveDownCommand = new RelayCommand(() => MoveDown(vm));
                vm.PriorityUiVisible = EnablePriorityUi;
                vm.IsSelectable = _enableSelection;
                vm.IsSelected = _enableSelection && destination.Id == _selectedDestinationId;
                vm.EstimatedBackupSize = _estimatedBackupSize;

                ApplySecurityFacts(vm);

                if (!destination.IsConfigured)
                {
                    // Candidates show their drive kind and path, and a tag saying
                    // how well they suit the backup.
                    var kind = KindOf(destination);
                    if (kind != DestinationDriveKind.Fixed)
                        vm.SubtitleOverride = KindDisplay(kind) + "  ·  " + destination.PathOrUri;
                    DriveRecommendations.ApplyTag(vm, RankCandidate(destination));
                }
                else if (_drivesStoredHere.Contains(destination.Id))
                {
                    // The drive was stored by this control; it is ranked like a candidate.
                    DriveRecommendations.ApplyTag(vm, RankCandidate(destination));
                }

                _items.Add(vm);
            }

            StartRemoteCapacityQueries();

            DropSelectionIfGone();
        }

        /// <summary>
        /// Reads the encryption state and whether the destination is on a portable device
        /// every time the list is loaded, rather than storing a reading that may go stale.
        /// </summary>
        private static void ApplySecurityFacts(BackupDestinationItemViewModel vm)
        {
            vm.EncryptionStatus = VolumeSecurity.GetEncryptionStatus(vm.PathOrUri);
            vm.IsPortableDevice = VolumeSecurity.IsPortableDevice(vm.PathOrUri);
        }

        /// <summary>
        /// Clears the selection, and tells the caller, when the selected destination
        /// is no longer in the list.
        /// </summary>
        private void DropSelectionIfGone()
        {
            if (!_enableSelection || string.IsNullOrEmpty(_selectedDestinationId))
                return;

            if (_items.Any(i => i.Id == _selectedDestinationId))
                return;

            _selectedDestinationId = null;
            SelectionCleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The configured destinations first, in their stored order, then the candidates,
        /// best ranked first and, within the same rank, the one with the most free space first.
        /// </summary>
        private IEnumerable<BackupDestination> OrderForDisplay(List<BackupDestination> destinations)
        {
            return destinations.Where(d => d.IsConfigured)
                .Concat(destinations.Where(d => !d.IsConfigured)
                    .OrderBy(RankCandidate)
                    .ThenByDescending(d => d.FreeSpace));
        }

        /// <summary>
        /// The kind of drive a destination is on: a path below a drive root counts as fixed,
        /// a drive root as removable, or as network when the destination is a network share.
        /// </summary>
        private static DestinationDriveKind KindOf(BackupDestination candidate)
        {
            if (!IsDriveRoot(candidate.PathOrUri))
                return DestinationDriveKind.Fixed;

            if (candidate.Type != BackupDestinationType.NetworkShare)
                return DestinationDriveKind.Removable;

            return DestinationDriveKind.Network;
        }

        private static bool IsDriveRoot(string pathOrUri)
        {
            if (string.IsNullOrEmpty(pathOrUri))
                return false;

            try
            {
                string root = System.IO.Path.GetPathRoot(pathOrUri);
                return !string.IsNullOrEmpty(root)
                    && string.Equals(
                        root.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                        pathOrUri.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static string KindDisplay(DestinationDriveKind kind)
        {
            return kind switch
            {
                DestinationDriveKind.Fixed => Properties.Resources.BackupDestinations_Drive_Kind_Fixed,
                DestinationDriveKind.Network => Properties.Resources.BackupDestinations_Drive_Kind_Network,
                _ => Properties.Resources.BackupDestinations_Drive_Kind_Removable
            };
        }

        /// <summary>
        /// Ranks a candidate's drive by its kind and free space against the expected backup size.
        /// </summary>
        private DriveRecommendation RankCandidate(BackupDestination candidate)
        {
            return DriveRecommendations.Evaluate(
                KindOf(candidate),
                freeSpace: candidate.FreeSpace,
                holdsBackupSource: false,
                proposedBackupSize: _estimatedBackupSize);
        }

        /// <summary>
        /// WebDAV destinations have their capacity asked of the server, once per
        /// credential key for as long as the control lives.
        /// </summary>
        private CancellationTokenSource _capacityCts;
        private readonly Dictionary<string, DestinationCapacity> _remoteCapacityCache =
            new Dictionary<string, DestinationCapacity>(StringComparer.OrdinalIgnoreCase);

        private void StartRemoteCapacityQueries()
        {
            _capacityCts?.Cancel();
            _capacityCts = null;

            var remote = _items.Where(i => i.Type == BackupDestinationType.WebDav).ToList();
            if (remote.Count == 0)
                return;

            var cts = new CancellationTokenSource();
            _capacityCts = cts;

            foreach (var item in remote)
            {
                _ = ApplyRemoteCapacityAsync(item, cts.Token);
            }
        }

        private async System.Threading.Tasks.Task ApplyRemoteCapacityAsync(
            BackupDestinationItemViewModel item,
            CancellationToken cancellationToken)
        {
            try
            {
                var destination = item.Model;
                BackupDestinationUri.Rehydrate(destination);

                string key = destination.GetCredentialKey();

                if (!_remoteCapacityCache.TryGetValue(key, out var capacity))
                {
                    string password = null;
                    if (_environment.TryGetCredential(key, out string username, out string storedPassword))
                    {
                        password = storedPassword;

                        // Use the stored user name when the destination has none of its own.
                        if (string.IsNullOrEmpty(destination.WebDavUsername) && !string.IsNullOrEmpty(username))
                            destination.WebDavUsername = username;
                    }

                    capacity = await WebDavDestinationConnector.TryGetCapacityAsync(destination, password, cancellationToken);
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    _remoteCapacityCache[key] = capacity;
                }

                if (capacity == null || cancellationToken.IsCancellationRequested)
                    return;

                destination.TotalSpace = capacity.TotalSpace;
                destination.FreeSpace = capacity.FreeSpace;
                item.Refresh();
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        private void AddTile_Click(object sender, MouseButtonEventArgs e)
        {
            Add();
        }

        /// <summary>
        /// The options which shape the add and edit dialogs for this control.
        /// </summary>
        private BackupDestinationDialogOptions DialogOptions => new BackupDestinationDialogOptions
        {
            AllowedTypes = _allowedTypes,
            ShowSetAsPrimaryOption = EnablePriorityUi,
            ProposedBackupSize = _estimatedBackupSize
        };

        private void Add()
        {
            var destination = BackupDestinationDialogs.ShowAddFlow(
                _environment, DialogOptions, OwnerWindow);

            if (destination != null)
            {
                _service.Add(destination);
                SaveAndNotify();

                // A destination added while selection is enabled becomes the selection.
                if (_enableSelection)
                    _selectedDestinationId = destination.Id;

                LoadDestinations();
                BringDestinationIntoView(destination.Id);

                if (_enableSelection)
                    DestinationSelected?.Invoke(this, destination);
            }
        }

        private void DestinationsList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_enableSelection)
                return;

            var item = TreeSearch.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            var destination = (item?.DataContext as BackupDestinationItemViewModel);
            if (destination == null)
                return;

            SelectedDestinationId = destination.Id;
            DestinationSelected?.Invoke(this, destination.Model);
        }

        private void SetPrimary(BackupDestinationItemViewModel item)
        {
            _service.SetPrimary(item.Id);
            SaveAndNotify();
            LoadDestinations();
        }

        private void Edit(BackupDestinationItemViewModel item)
        {
            var updated = BackupDestinationDialogs.ShowEdit(
                item.Model, _environment, DialogOptions, OwnerWindow);

            if (updated != null)
            {
                _service.Update(updated);
                SaveAndNotify();
                LoadDestinations();
            }
        }

        private void Remove(BackupDestinationItemViewModel item)
        {
            var result = MessageBoxEx.Show(
                string.Format(Properties.Resources.BackupDestinations_RemoveConfirm, item.Name),
                Properties.Resources.BackupDestinations_Remove,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                _service.Remove(item.Id);
                SaveAndNotify();
                LoadDestinations();
            }
        }

        private void MoveUp(BackupDestinationItemViewModel item)
        {
            if (_items.IndexOf(item) <= 0)
                return;

            _service.MovePriority(item.Id, -1);
            SaveAndNotify();
            LoadDestinations();
        }

        private void MoveDown(BackupDestinationItemViewModel item)
        {
            var index = _items.IndexOf(item);
            if (index < 0 || index >= _items.Count - 1)
                return;

            _service.MovePriority(item.Id, 1);
            SaveAndNotify();
            LoadDestinations();
        }

        private void DestinationsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
        }

        private void DestinationsList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (EnablePriorityUi == false)
                return;

            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            var currentPos = e.GetPosition(null);
            var diff = _dragStartPoint - currentPos;

            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            var item = TreeSearch.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item == null)
                return;

            var destination = item.DataContext as BackupDestinationItemViewModel;
            if (destination == null)
                return;

            _dragSourceIndex = _items.IndexOf(destination);

            var data = new DataObject("BackupDestinationItem", destination);
            DragDrop.DoDragDrop(item, data, DragDropEffects.Move);
        }

        private void DestinationsList_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("BackupDestinationItem") == false)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void DestinationsList_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("BackupDestinationItem") == false)
                return;

            var dragged = e.Data.GetData("BackupDestinationItem") as BackupDestinationItemViewModel;
            if (dragged == null)
                return;

            // The service moves a destination's priority one step at a time,
            // so the drop is applied as repeated single steps.
            var targetItem = TreeSearch.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            int targetIndex;
            if (targetItem != null)
            {
                var target = targetItem.DataContext as BackupDestinationItemViewModel;
                targetIndex = target != null ? _items.IndexOf(target) : _items.Count - 1;
            }
            else
            {
                targetIndex = _items.Count - 1;
            }

            if (_dragSourceIndex < 0 || _dragSourceIndex == targetIndex)
            {
                _dragSourceIndex = -1;
                return;
            }

            int direction = targetIndex > _dragSourceIndex ? 1 : -1;
            int moves = Math.Abs(targetIndex - _dragSourceIndex);

            for (int i = 0; i < moves; i++)
            {
                _service.MovePriority(dragged.Id, direction);
            }

            SaveAndNotify();

            _dragSourceIndex = -1;
            LoadDestinations();
        }
    }
}
