using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.DiskControls.Properties;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ProgressControls = MelsaRa.Shared.Lib.UI.Controls.Progress;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public partial class SelectTargetFileControl : UserControl
{
    /// <summary>
    /// What the control is choosing. A backup produces a single file and validates the full file path; a
    /// restore/retrieve needs a whole folder and validates the folder instead.
    /// </summary>
    public enum TargetKind
    {
        BackupFile,
        Folder
    }

    private TargetKind _kind = TargetKind.BackupFile;

    /// <summary>
    /// Configures the labels the control swaps when it changes between backup and restore/retrieve use —
    /// call once, before the control is loaded in the dialog. The folder/file row and its header stay
    /// where they are, so neither relayout nor touch any path logic.
    /// </summary>
    public TargetKind Kind
    {
        get => _kind;
        set
        {
            if (_kind == value) { return; }
            _kind = value;
            ApplyKind();
        }
    }

    private void ApplyKind()
    {
        bool folder = _kind == TargetKind.Folder;
        this.FileNameLabel.Text = folder
            ? Properties.Resources.SummaryBackupControl_Destination_FolderNameLabel
            : Properties.Resources.SummaryBackupControl_Destination_FileNameLabel;
        this.ManageTemplatesLink.Content = folder
            ? Properties.Resources.SummaryBackupControl_Destination_ManageFolderTemplates
            : Properties.Resources.SummaryBackupControl_Destination_ManageTemplates;
        UI.Support.TextBlockHelper.SetFormattedText(this.PathWillBeCreatedText,
            folder ? Properties.Resources.SelectTargetFileControl_FolderWillBeCreated : Properties.Resources.SelectTargetFileControl_PathWillBeCreated);
    }

    /// <summary>Whether the host window is currently holding the full path dialog open over this control.</summary>
    public bool IsPathDialogOpen => this._editor != null;

    /// <summary>
    /// Surfaces the destination list on its own terms — focus the control, then drop the dropdown open.
    /// </summary>
    public void OpenDestinationList()
    {
        this.DestinationCombo.Focus();
        this.DestinationCombo.IsDropDownOpen = true;
    }

    /// <summary>A destination in the dropdown was chosen; the folder path is passed.</summary>
    public event EventHandler<string>? DestinationChosen;

    /// <summary>The user asked to open the file name template manager.</summary>
    public event EventHandler? ManageFileNameTemplatesRequested;

    /// <summary>The destination notice's inline link was clicked (the host opens the destinations manager).</summary>
    public event EventHandler? DestinationNoticeLinkClicked;

    /// <summary>The user asked to add a backup destination (the host opens the destinations manager).</summary>
    public event EventHandler? AddDestinationRequested;

    /// <summary>The host's shared folder dialog. When set, the drive-row Browse opens this instead of the
    /// plain shell dialog below. Either path still goes through the full validation.</summary>
    public Func<string, string?>? BrowseForFolderHandler { get; set; }

    /// <summary>
    /// Optional host probe used by the space display: how many bytes are used by backups on whichever
    /// drive contains the given path. Without it that figure is left at zero.
    /// </summary>
    public Func<string, long>? UsedByBackupsProbe { get; set; }

    /// <summary>
    /// Optional host probe for the bad-idea case: does a directory resolve onto the same physical disk as
    /// the source being backed up? A probe that fails counts as "not on the same disk".
    /// </summary>
    public Func<string, bool>? SameDiskWithSourceProbe { get; set; }

    // One brush per meaning, shared by every row in the destination dropdown (frozen statics — the rows
    // live inside a dropdown that is rebuilt on every status update).
    private static readonly Brush StatusOkBrush = Frozen(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly Brush StatusOffBrush = Frozen(Color.FromRgb(0x9C, 0xA3, 0xAF));

    private static Brush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A destination volume for the dropdown. <paramref name="Suitability"/> classifies roles
    /// (recommended / same disk / network) and decides the row's tag.
    /// </summary>
    public sealed record DestinationOption(
        string Display,
        string Path,
        long TotalBytes,
        long FreeBytes,
        bool Available,
        bool IsConfigured = true,
        BackupDestinationSuitability Suitability = BackupDestinationSuitability.None);

    /// <summary>
    /// One dropdown row: the name, the secondary total/free text inline after it, a dot whose brush
    /// encodes availability, an optional role pill with its tone, and flags for the pinned browse and
    /// add entries.
    /// </summary>
    internal sealed class DestinationComboItem
    {
        public string      Display          { get; init; } = string.Empty;
        public string      Capacity         { get; init; } = string.Empty;
        public string      Path             { get; init; } = string.Empty;
        public Brush       DotBrush         { get; init; } = StatusOffBrush;
        public string      TagText          { get; init; } = string.Empty;
        public PillTone    TagTone          { get; init; }
        public Visibility  TagVisibility    { get; init; } = Visibility.Collapsed;
        public Visibility  DotVisibility    { get; init; } = Visibility.Visible;
        public bool        IsBrowseItem     { get; init; }
        public bool        IsAddDestinationItem { get; init; }
    }

    /// <summary>
    /// The dropdown row's destination tag, or <see langword="null"/> for plain rows — only recognized
    /// destination volumes carry a role.
    /// </summary>
    private static (string Text, PillTone Tone)? TagFor(BackupDestinationSuitability suitability) => suitability switch
    {
        BackupDestinationSuitability.RecommendedExternal => (Properties.Resources.SummaryBackupControl_Destination_Tag_Recommended, PillTone.Positive),
        BackupDestinationSuitability.SameDiskAsWindows => (Properties.Resources.SummaryBackupControl_Destination_Tag_SameDiskWindows, PillTone.Critical),
        BackupDestinationSuitability.SameDiskAsSource => (Properties.Resources.SummaryBackupControl_Destination_Tag_SameDiskSource, PillTone.Critical),
        BackupDestinationSuitability.NetworkFolder => (Properties.Resources.SummaryBackupControl_Destination_Tag_Network, PillTone.Neutral),
        _ => null,
    };

    private List<DestinationOption> _destinations = new();
    private bool _syncingDestinations;
    private bool _updatingParts;
    private readonly DispatcherTimer _debounceTimer;
    private CancellationTokenSource? _validationCts;
    private SelectTargetFileControl? _editor;
    private CompactState? _compactState;
    private const double CompactMinTextWidth = 200d;

    public SelectTargetFileControl()
    {
        this.InitializeComponent();
        this.ApplyKind();
        _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _debounceTimer.Tick += this.DebounceTimer_Tick;
    }

    /// <summary>
    /// When true the control renders as one row — the destination dropdown, then the verdict line and its
    /// actions — with the path dialog as the way to edit the path. The folder, file-name and hint rows
    /// are hidden, and the space display and verdict panel give way to the compact verdict line.
    /// </summary>
    public bool IsCompact
    {
        get => _isCompact;
        set
        {
            if (_isCompact == value) { return; }
            _isCompact = value;
            this.ApplyCompact();
            _ = this.UpdateStatusAsync();
        }
    }
    private bool _isCompact;

    /// <summary>
    /// An extra note, in the host's wording, about the selected drive. Supporting context for the compact
    /// verdict; it is shown with a successful fit and suppressed when there is a harder problem to report.
    /// </summary>
    public string? CompactFitNote
    {
        get => _compactFitNote;
        set
        {
            if (_compactFitNote == value) { return; }
            _compactFitNote = value;
            this.RenderCompactVerdict();
        }
    }
    private string? _compactFitNote;

    /// <summary>
    /// The host's drive-selection note, with an optional inline link that opens the destinations manager.
    /// Shown inside the control, under the drive row, so the destination the note is about is what it
    /// sits next to.
    /// </summary>
    private string? _noticeText;
    private string? _noticeLinkText;

    private void ApplyCompact()
    {
        Visibility pathRowsVisibility = _isCompact ? Visibility.Collapsed : Visibility.Visible;
        this.DriveLabel.Visibility = _isCompact ? Visibility.Collapsed : Visibility.Visible;
        this.DriveLabelColumn.Width = new GridLength(_isCompact ? 0 : 100);
        this.DestinationNotice.Margin = new Thickness(_isCompact ? 0 : 100, 6, 0, 0);
        this.FolderRow.Visibility = pathRowsVisibility;
        this.FileNameRow.Visibility = pathRowsVisibility;
        this.PathHintsRow.Visibility = pathRowsVisibility;
        this.CompactPanel.Visibility = _isCompact ? Visibility.Visible : Visibility.Collapsed;

        // The compact panel owns its own verdict line and must never show beside the space display or
        // the verdict panel.
        if (_isCompact)
        {
            this.StorageBox.Visibility = Visibility.Collapsed;
            this.VerdictPanel.Visibility = Visibility.Collapsed;
        }
        this.SyncDestinationSelection();
    }

    /// <summary>
    /// Replaces the list of backup drives offered in the dropdown. Always includes a "Choose another
    /// folder…" entry.
    /// </summary>
    public void SetDestinations(IEnumerable<DestinationOption>? destinations)
    {
        _destinations = destinations?.Where(d => !string.IsNullOrEmpty(d.Path)).ToList() ?? new();
        this.SyncDestinationSelection();
        _editor?.SetDestinations(_destinations);
        _ = this.UpdateStatusAsync();
    }

    /// <summary>
    /// Rebuilds the dropdown items and shows the combo box, selecting the destination that holds the
    /// current path (or the path's own folder), followed by the pinned browse and add entries.
    /// </summary>
    private void SyncDestinationSelection()
    {
        _syncingDestinations = true;
        try
        {
            // Always visible — nothing hides this selector.
            this.DestinationCombo.Visibility = Visibility.Visible;
            var items = new List<DestinationComboItem>();
            string path = this.Path;
            DestinationComboItem? match = null;
            int matchLength = -1;
            foreach (var dest in _destinations)
            {
                var tag = TagFor(dest.Suitability);
                var item = new DestinationComboItem
                {
                    Display = dest.Display,
                    Capacity = FormatCapacityForList(dest),
                    Path = dest.Path,
                    DotBrush = dest.Available ? StatusOkBrush : StatusOffBrush,
                    TagText = tag?.Text ?? string.Empty,
                    TagTone = tag?.Tone ?? PillTone.Neutral,
                    TagVisibility = tag != null ? Visibility.Visible : Visibility.Collapsed,
                };
                items.Add(item);
                if (IsPathUnderFolder(path, dest.Path) && dest.Path.Length > matchLength)
                {
                    match = item;
                    matchLength = dest.Path.Length;
                }
            }

            if (match == null && !string.IsNullOrEmpty(path))
            {
                // A folder that is not a configured destination — show it truthfully rather than
                // inventing a brand.
                string? parent = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(parent))
                {
                    var folderItem = new DestinationComboItem
                    {
                        Display = parent,
                        Path = parent,
                        DotBrush = StatusOffBrush,
                    };
                    items.Add(folderItem);
                    match = folderItem;
                }
            }

            items.Add(new DestinationComboItem { Display = Properties.Resources.SummaryBackupControl_Destination_ChooseAnotherFolder, DotVisibility = Visibility.Collapsed, IsBrowseItem = true });
            if (this.AddDestinationRequested != null && !_isCompact)
            {
                // The full layout only: the compact picker stays a pure choose-a-folder surface.
                items.Add(new DestinationComboItem
                {
                    Display = BackupDestinationFeatures.CloudDestinations
                        ? Properties.Resources.SummaryBackupControl_Destination_AddDestination
                        : Properties.Resources.SummaryBackupControl_Destination_AddNetworkDestination,
                    DotVisibility = Visibility.Collapsed,
                    IsAddDestinationItem = true,
                });
            }

            this.DestinationCombo.ItemsSource = items;
            this.DestinationCombo.SelectedItem = match;
        }
        finally
        {
            _syncingDestinations = false;
        }
    }

    private static string FormatCapacityForList(DestinationOption dest)
    {
        string capacity = CapacityText(dest);
        return string.IsNullOrEmpty(capacity) ? string.Empty : "  •  " + capacity;
    }

    private static string CapacityText(DestinationOption dest)
    {
        // Truth-only: a volume whose capacity could not be measured shows none.
        if (dest.TotalBytes <= 0) { return string.Empty; }

        string total = string.Format(UI.Properties.Resources.BackupDestination_TotalSpace, ConvertBytes(dest.TotalBytes));
        string free = string.Format(UI.Properties.Resources.BackupDestination_FreeSpace, ConvertBytes(Math.Max(0L, dest.FreeBytes)));
        return $"{total} · {free}";
    }

    private void DestinationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingDestinations) { return; }
        // "Choose another folder…" never actually selects — revert the selection and pop the folder
        // picker instead.
        if (this.DestinationCombo.SelectedItem is DestinationComboItem item && item.IsBrowseItem)
        {
            var removed = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            _syncingDestinations = true;
            try { this.DestinationCombo.SelectedItem = removed; }
            finally { _syncingDestinations = false; }
            Dispatcher.BeginInvoke(this.BrowseForFolderCore);
            return;
        }
        if (this.DestinationCombo.SelectedItem is DestinationComboItem add && add.IsAddDestinationItem)
        {
            var removed = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            _syncingDestinations = true;
            try { this.DestinationCombo.SelectedItem = removed; }
            finally { _syncingDestinations = false; }
            Dispatcher.BeginInvoke(() => this.AddDestinationRequested?.Invoke(this, EventArgs.Empty));
            return;
        }
        if (this.DestinationCombo.SelectedItem is DestinationComboItem { Path: { Length: > 0 } folder })
        {
            this.DestinationChosen?.Invoke(this, folder);
        }
    }

    private static bool IsPathUnderFolder(string fullPath, string folder)
    {
        if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(folder)) { return false; }
        string normalizedPath = fullPath.Replace('/', '\\').TrimEnd('\\');
        string normalizedFolder = folder.Replace('/', '\\').TrimEnd('\\');
        if (normalizedFolder.Length == 0) { return false; }
        return normalizedPath.Equals(normalizedFolder, StringComparison.OrdinalIgnoreCase)
               || normalizedPath.StartsWith(normalizedFolder + "\\", StringComparison.OrdinalIgnoreCase);
    }

    private void BrowseForFolder_Click(object sender, RoutedEventArgs e) => this.BrowseForFolderCore();

    /// <summary>
    /// Opens the host's folder picker, seeded with the current folder so the dialog lands where the user
    /// already is.
    /// </summary>
    private void BrowseForFolderCore()
    {
        // The picked folder replaces the folder part alone — the file name the user has already typed
        // stays untouched.
        string current = this.FolderTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(current))
        {
            try { current = System.IO.Path.GetDirectoryName(this.Path) ?? string.Empty; }
            catch { /* leave empty — the picker just opens at its own default */ }
        }
        string? picked = this.BrowseForFolderHandler != null
            ? this.BrowseForFolderHandler(current)
            : this.BrowseWithDefaultDialog(current);
        if (!string.IsNullOrEmpty(picked))
        {
            _updatingParts = true;
            try { this.FolderTextBox.Text = picked; }
            finally { _updatingParts = false; }
            this.UpdateStatus();
        }
    }

    /// <summary>
    /// The fallback folder dialog (the shell "Select folder" view) for hosts that haven't
    /// wired <see cref="BrowseForFolderHandler"/>. Returns the picked folder, or null if cancelled.
    /// </summary>
    private string? BrowseWithDefaultDialog(string current)
    {
        var dialog = new OpenFolderDialog();
        if (!string.IsNullOrEmpty(current))
        {
            try { dialog.InitialDirectory = current; }
            catch { /* the picker just opens at its own default */ }
        }
        try
        {
            return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FolderName : null;
        }
        catch (Exception ex)
        {
            Base.Logging.Internals.Log?.Error($"SelectTargetFileControl: shell folder dialog failed: {ex.Message}");
            return null;
        }
    }

    private void ManageTemplatesLink_Click(object sender, RoutedEventArgs e) => this.ManageFileNameTemplatesRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Opens the destination list so an unfit or same-disk verdict doesn't dead-end.</summary>
    private void ChooseAnotherButton_Click(object sender, RoutedEventArgs e)
    {
        this.DestinationCombo.IsDropDownOpen = true;
    }

    /// <summary>
    /// Sets or clears the destination notice (hidden while the text is null/empty). The link text is the
    /// notice's own inline action — the host passes its wording and opens the destinations manager on click.
    /// </summary>
    public void SetDestinationNotice(string? text, string? linkText)
    {
        _noticeText = text;
        _noticeLinkText = linkText;
        _editor?.SetDestinationNotice(text, linkText);
        if (string.IsNullOrEmpty(text))
        {
            this.DestinationNotice.Visibility = Visibility.Collapsed;
            return;
        }
        this.DestinationNoticeText.Text = text;
        this.DestinationNoticeLink.Content = linkText ?? string.Empty;
        this.DestinationNoticeLink.Visibility = string.IsNullOrEmpty(linkText) ? Visibility.Collapsed : Visibility.Visible;
        this.DestinationNotice.Visibility = Visibility.Visible;
    }

    private void DestinationNoticeLink_Click(object sender, RoutedEventArgs e) => this.DestinationNoticeLinkClicked?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Compact-only: opens a full copy of this control in the path dialog; its path is taken back only
    /// when the dialog is accepted.
    /// </summary>
    private void ChoosePathButton_Click(object sender, RoutedEventArgs e)
    {
        string before = this.Path;
        var editor = new SelectTargetFileControl
        {
            Kind = this.Kind,
            BrowseForFolderHandler = this.BrowseForFolderHandler,
            UsedByBackupsProbe = this.UsedByBackupsProbe,
            SameDiskWithSourceProbe = this.SameDiskWithSourceProbe,
        };
        // The editor's requests are raised as this control's own, so the host subscribes in one place.
        editor.DestinationChosen += (_, folder) => this.DestinationChosen?.Invoke(this, folder);
        editor.ManageFileNameTemplatesRequested += (_, args) => this.ManageFileNameTemplatesRequested?.Invoke(this, args);
        editor.DestinationNoticeLinkClicked += (_, args) => this.DestinationNoticeLinkClicked?.Invoke(this, args);
        if (this.AddDestinationRequested != null)
        {
            editor.AddDestinationRequested += (_, args) => this.AddDestinationRequested?.Invoke(this, args);
        }
        editor.Init(before, this.RequiredSpace);
        editor.SetDestinations(_destinations);
        editor.SetDestinationNotice(_noticeText, _noticeLinkText);
        var dialog = new DestinationPathDialog(editor, () => this.UpdateButtonsCallback?.Invoke()) { Owner = Window.GetWindow(this) };
        this.PathDialogOpening?.Invoke(this, EventArgs.Empty);
        _editor = editor;
        bool accepted;
        try { accepted = dialog.ShowDialog() == true; }
        finally { _editor = null; }
        this.SetPathParts(accepted ? editor.Path : before);
        this.UpdateStatus();
        this.PathDialogClosed?.Invoke(this, accepted);
    }

    /// <summary>Raised when the path full dialog is about to open, so the host can detach this control.</summary>
    public event EventHandler? PathDialogOpening;

    /// <summary>Raised when the path full dialog has closed, with whether it was accepted.</summary>
    public event EventHandler<bool>? PathDialogClosed;

    /// <summary>Update status display (space info and path checks).</summary>
    /// <param name="requiredSpace">Space needed for validation, or null to use last known value.</param>
    public void UpdateStatus(ulong? requiredSpace = null)
    {
        if (requiredSpace != null)
        {
            this.RequiredSpace = requiredSpace;
        }
        _editor?.UpdateStatus(requiredSpace);
        _debounceTimer.Stop();
        _ = this.UpdateStatusAsync();
    }

    private void TargetTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A programmatic rebuild (SetPathParts) is not a user edit; the rebuild ends with its own call.
        if (_updatingParts) { return; }
        _debounceTimer.Stop();
        _validationCts?.Cancel();
        _debounceTimer.Start();
    }

    private async void DebounceTimer_Tick(object? sender, EventArgs e)
    {
        _debounceTimer.Stop();
        await this.UpdateStatusAsync();
    }

    /// <summary>
    /// Validates the target and refreshes the status icons and error labels. Validation touches the
    /// filesystem, so the checks run on a worker thread and the UI thread only applies the results.
    /// Each run supersedes the previous one.
    /// </summary>
    private async Task UpdateStatusAsync()
    {
        _validationCts?.Cancel();
        _validationCts?.Dispose();
        var cts = new CancellationTokenSource();
        _validationCts = cts;

        string path = this.Path;
        ulong? requiredSpace = this.RequiredSpace;
        var usedByBackupsProbe = this.UsedByBackupsProbe; // resolved here, off the worker thread below
        var sameDiskProbe = this.SameDiskWithSourceProbe;
        if (this.Kind == TargetKind.Folder && string.IsNullOrWhiteSpace(path))
        {
            this.InvalidPath.Visibility = this.PathWillBeCreated.Visibility = Visibility.Collapsed;
            this.StorageBox.Visibility = Visibility.Collapsed;
            this.VerdictPanel.Visibility = Visibility.Collapsed;
            this.IsSpaceSufficient = true;
            _compactState = null;
            this.RenderCompactVerdict();
            this.SyncDestinationSelection();
            this.UpdateButtonsCallback?.Invoke();
            return;
        }

        (PathCheckResult Result, StorageSnapshot Storage, bool SameDisk) outcome;
        try
        {
            outcome = await Task.Run(() => (this.CheckTarget(path, requiredSpace), ComputeStorage(path, requiredSpace, usedByBackupsProbe), SafeSameDiskProbe(path, sameDiskProbe)), cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (cts.IsCancellationRequested) { return; }

        this.ApplyValidationLabels(outcome.Result);
        long missing = this.ApplyStorage(outcome.Storage);
        this.ApplyDestinationVerdict(missing, outcome.SameDisk);
        this.IsSpaceSufficient &= outcome.Result != PathCheckResult.FileTooLarge;

        // The compact panel renders from this snapshot.
        _compactState = new(path, outcome.Result, outcome.Storage.Total > 0 ? outcome.Storage.Free : null, missing, outcome.SameDisk);
        if (_isCompact)
        {
            // The compact panel owns the verdict; the paragraph panel must never show beside it.
            this.StorageBox.Visibility = Visibility.Collapsed;
            this.VerdictPanel.Visibility = Visibility.Collapsed;
        }
        this.RenderCompactVerdict();
        this.SyncDestinationSelection();
        this.UpdateButtonsCallback?.Invoke();
    }

    /// <summary>
    /// Renders the compact panel's single summary line from the last measured state.
    /// </summary>
    private void RenderCompactVerdict()
    {
        if (!_isCompact) { return; }
        var state = _compactState;
        if (state == null || string.IsNullOrWhiteSpace(state.Path))
        {
            this.CompactVerdictText.Text = string.Empty;
            this.CompactProblemPill.Visibility = Visibility.Collapsed;
            this.CompactChooseAnotherButton.Visibility = Visibility.Collapsed;
            return;
        }

        // The one-line UI shows the folder part only.
        string folder;
        try { folder = this.Kind == TargetKind.Folder ? state.Path : System.IO.Path.GetDirectoryName(state.Path) ?? state.Path; }
        catch { folder = state.Path; }
        if (state.Result == PathCheckResult.WillBeCreated)
        {
            folder = string.Format(Properties.Resources.SelectTargetFileControl_Compact_WillBeCreated, folder);
        }

        var parts = new List<string>();
        bool invalid = state.Result is PathCheckResult.FileNameInvalid or PathCheckResult.FileNameInvalidChars or PathCheckResult.NameTooLong;
        bool doesNotFit = state.MissingBytes > 0;
        // Exactly one problem pill when one exists; the rest of the meaning is the sentence, so a bad
        // path is never painted as free space and an invalid destination never says "fits".
        string? problem = invalid ? Properties.Resources.SelectTargetFileControl_Compact_InvalidPath
            : doesNotFit ? string.Format(Properties.Resources.SelectTargetFileControl_Compact_DoesNotFit, ConvertBytes(state.MissingBytes))
            : null;
        this.CompactProblemPill.Text = problem ?? string.Empty;
        this.CompactProblemPill.Visibility = problem != null ? Visibility.Visible : Visibility.Collapsed;

        if (!invalid)
        {
            if (state.SameDisk) { parts.Add(Properties.Resources.SelectTargetFileControl_Compact_SameDisk); }
            if (!doesNotFit && !state.SameDisk && state.FreeBytes is { } free)
            {
                // The host's note goes with a successful fit only.
                parts.Add(string.IsNullOrWhiteSpace(_compactFitNote)
                    ? string.Format(Properties.Resources.SelectTargetFileControl_Compact_Fits, ConvertBytes(free))
                    : string.Format(Properties.Resources.SelectTargetFileControl_Compact_FitsWithNote, ConvertBytes(free), _compactFitNote));
            }
        }
        parts.Add(folder);

        this.CompactVerdictText.Text = string.Join(" · ", parts);
        bool offerChange = invalid || doesNotFit || state.SameDisk;
        this.CompactChooseAnotherButton.Visibility = offerChange && !invalid ? Visibility.Visible : Visibility.Collapsed;
        this.LayoutCompactPanel();
    }

    private void CompactPanel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged) { this.LayoutCompactPanel(); }
    }

    /// <summary>
    /// Decides the compact panel's geometry from its actual width: one line when preferred widths fit,
    /// a second details line when only the problem fits beside the action, and a second action line
    /// when the problem, readable text and action cannot share the first line. Preferred widths are
    /// measured against an infinite constraint, so truncation can never be mistaken for fitting.
    /// Never hides the action.
    /// </summary>
    private void LayoutCompactPanel()
    {
        double panelWidth = this.CompactPanel.ActualWidth;
        if (!_isCompact || panelWidth <= 0) { return; }
        var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
        double problemWidth = 0;
        if (this.CompactProblemPill.Visibility == Visibility.Visible)
        {
            this.CompactProblemPill.Measure(unbounded);
            problemWidth = this.CompactProblemPill.DesiredSize.Width;
        }
        this.CompactActions.Measure(unbounded);
        double actionsWidth = this.CompactActions.DesiredSize.Width;
        bool textOnOwnLine = problemWidth > 0 && problemWidth + CompactMinTextWidth > panelWidth;
        bool actionsOnOwnLine = textOnOwnLine || problemWidth + CompactMinTextWidth + actionsWidth > panelWidth;

        // Text spans the panel on its own line when it can't share one; otherwise it flexes beside the
        // pill. The actions either share the first line at the end or take a line of their own.
        PlaceInCompactGrid(this.CompactVerdictText, row: textOnOwnLine ? 1 : 0, column: textOnOwnLine ? 0 : 1, columnSpan: textOnOwnLine ? 3 : 1);
        this.CompactVerdictText.Margin = textOnOwnLine ? new Thickness(0, 4, 0, 0) : new Thickness(0);
        PlaceInCompactGrid(this.CompactActions,
            row: actionsOnOwnLine ? (textOnOwnLine ? 2 : 1) : 0,
            column: actionsOnOwnLine ? 0 : 2,
            columnSpan: actionsOnOwnLine ? 3 : 1);
        if (actionsOnOwnLine)
        {
            this.CompactActions.Margin = new Thickness(0, 4, 0, 0);
        }
        else
        {
            this.CompactActions.SetResourceReference(FrameworkElement.MarginProperty, "LayoutControlGapLeft");
        }
    }

    /// <summary>
    /// Sets only the grid positions that actually change.
    /// </summary>
    private static void PlaceInCompactGrid(UIElement element, int row, int column, int columnSpan)
    {
        if (Grid.GetRow(element) != row) { Grid.SetRow(element, row); }
        if (Grid.GetColumn(element) != column) { Grid.SetColumn(element, column); }
        if (Grid.GetColumnSpan(element) != columnSpan) { Grid.SetColumnSpan(element, columnSpan); }
    }

    private async void TargetTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_updatingParts) { return; }
        _debounceTimer.Stop();
        await this.UpdateStatusAsync();
    }

    /// <summary>
    /// Runs the host's same-disk-as-source probe, treating any failure as "not a problem to report" — a
    /// probe that can't tell us must never be the thing that blocks a backup.
    /// </summary>
    private static bool SafeSameDiskProbe(string path, Func<string, bool>? probe)
    {
        try { return probe?.Invoke(path) ?? false; }
        catch { return false; }
    }

    /// <summary>
    /// Tells the truth about the target's destination itself: how much space is missing on it and whether
    /// it sits on the same disk as the source. The verdict panel exists only for these two verdicts.
    /// Invalid names and unusable folders stay on the text under the path row — a bad name is a
    /// different kind of answer from a size shortfall.
    /// </summary>
    private void ApplyDestinationVerdict(long missing, bool sameDisk)
    {
        bool doesNotFit = missing > 0;
        if (!doesNotFit && !sameDisk)
        {
            this.VerdictPanel.Visibility = Visibility.Collapsed;
            return;
        }
        this.VerdictPanel.Visibility = Visibility.Visible;
        this.ApplyVerdictSeverity(isError: doesNotFit);
        bool both = doesNotFit && sameDisk;
        this.VerdictReasons.Visibility = both ? Visibility.Visible : Visibility.Collapsed;
        this.VerdictAdvice.Visibility = both ? Visibility.Visible : Visibility.Collapsed;
        this.VerdictDetail.Visibility = both ? Visibility.Collapsed : Visibility.Visible;
        if (both)
        {
            this.VerdictTitle.Text = string.Format(Properties.Resources.SummaryBackupControl_Storage_Verdict_Title, DriveDisplayName());
            this.DoesNotFitLead.Text = string.Format(Properties.Resources.SummaryBackupControl_Storage_Reason_DoesNotFit_Lead, ConvertBytes(missing));
            this.DoesNotFitDetail.Text = Properties.Resources.SummaryBackupControl_Storage_Reason_DoesNotFit_Detail;
            this.VerdictAdvice.Text = string.Format(Properties.Resources.SummaryBackupControl_Storage_Verdict_Advice, ConvertBytes(missing));
            return;
        }
        if (doesNotFit)
        {
            this.VerdictTitle.Text = this.Kind == TargetKind.Folder
                ? Properties.Resources.SummaryRestoreControl_Storage_DoesNotFit_Title
                : Properties.Resources.SummaryBackupControl_Storage_DoesNotFit_Title;
            this.VerdictDetail.Text = string.Format(Properties.Resources.SummaryBackupControl_Storage_DoesNotFit_Detail, ConvertBytes(missing));
            return;
        }
        this.VerdictTitle.Text = Properties.Resources.SummaryBackupControl_Storage_SameDisk_Title;
        this.VerdictDetail.Text = Properties.Resources.SummaryBackupControl_Storage_SameDisk_Detail;
    }

    /// <summary>
    /// Repaints the verdict panel for the state it's about: the error tint when the backup does not fit
    /// (also when same-disk adds to it), the warning tint for same-disk alone — and the status icon
    /// mirrors its colour.
    /// </summary>
    private void ApplyVerdictSeverity(bool isError)
    {
        // Resource references, not static brushes, so the panel follows theme changes.
        this.VerdictPanel.SetResourceReference(Border.BackgroundProperty, isError ? "StatusErrorBackgroundBrush" : "StatusWarningBackgroundBrush");
        this.VerdictPanel.SetResourceReference(Border.BorderBrushProperty, isError ? "StatusErrorBorderBrush" : "StatusWarningBorderBrush");
        this.VerdictIcon.SetResourceReference(ContentControl.ContentTemplateProperty, isError ? "Status.Error" : "Status.Warning");
        this.VerdictIcon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, isError ? "StatusErrorDarkBrush" : "StatusWarningStrongBrush");
    }

    private void ApplyValidationLabels(PathCheckResult result)
    {
        this.InvalidPath.Visibility = this.PathWillBeCreated.Visibility = Visibility.Collapsed;
        switch (result)
        {
            case PathCheckResult.WillBeCreated:
                this.PathWillBeCreated.Visibility = Visibility.Visible;
                break;

            case PathCheckResult.FileNameInvalid:
            case PathCheckResult.FileNameInvalidChars:
            case PathCheckResult.NameTooLong:
                this.InvalidPath.Visibility = Visibility.Visible;
                break;
        }
    }

    /// <summary>Immutable storage numbers computed off-thread and consumed on the UI thread.</summary>
    private readonly struct StorageSnapshot
    {
        public readonly long Total;
        public readonly long Free;
        public readonly long UsedByBackups;
        public readonly long Estimated;

        public StorageSnapshot(long total, long free, long usedByBackups, long estimated)
        {
            Total = total;
            Free = free;
            UsedByBackups = usedByBackups;
            Estimated = estimated;
        }
    }

    /// <summary>The last measured state the compact verdict line renders from.</summary>
    private sealed record CompactState(string Path, PathCheckResult Result, long? FreeBytes, long MissingBytes, bool SameDisk);

    private static StorageSnapshot ComputeStorage(string path, ulong? requiredSpace, Func<string, long>? usedByBackupsProbe)
    {
        long total = 0;
        long free = 0;
        long usedByBackups = 0;
        try
        {
            DriveInfoEx driveInfo = new DriveInfoEx(path);
            if (driveInfo.FSProperties is FileSystemProperties fsProps)
            {
                total = fsProps.TotalBytes ?? 0;
                free = fsProps.FreeBytes ?? 0;
            }

            string? root = System.IO.Path.GetPathRoot(path);
            if (!string.IsNullOrEmpty(root) && usedByBackupsProbe != null)
            {
                usedByBackups = usedByBackupsProbe(root);
            }
        }
        catch { }
        return new StorageSnapshot(total, free, usedByBackups, ToLong(requiredSpace));
    }

    private static long ToLong(ulong? value) => value is null ? 0 : value.Value <= long.MaxValue ? (long)value.Value : long.MaxValue;

    /// <summary>
    /// Draws the space display from one snapshot, UI thread only. Returns the true overage (estimate
    /// beyond free) for the does-not-fit verdict. The estimate segment draws the full requirement.
    /// </summary>
    private long ApplyStorage(StorageSnapshot s)
    {
        if (s.Total <= 0)
        {
            this.StorageBox.Visibility = Visibility.Collapsed;
            this.IsSpaceSufficient = true;
            return 0;
        }
        this.StorageBox.Visibility = Visibility.Visible;

        long total = s.Total;
        long free = Math.Max(0, Math.Min(s.Free, total)); // truthful free space, clamped to the drive's capacity
        long usedTotal = Math.Max(0, total - free);
        long usedByBackups = Math.Max(0, Math.Min(s.UsedByBackups, usedTotal));
        long otherUsed = Math.Max(0, usedTotal - usedByBackups);
        long estimated = Math.Max(0, s.Estimated);
        long missing = Math.Max(0, estimated - free); // > 0 means the whole thing doesn't fit

        this.BackupsSegment.Value = (double)usedByBackups / total * 100d;
        this.OtherSegment.Value = (double)otherUsed / total * 100d;
        this.EstimatedSegment.Value = (double)estimated / total * 100d;

        this.StorageTitle.Text = string.Format(Properties.Resources.SummaryBackupControl_Storage_Title, DriveDisplayName());
        // The caption states free and total space; the amounts below name what is being chosen between.
        this.CapacityCaption.Text = string.Format(Properties.Resources.BackupDestinations_FreeOfTotal,
            ConvertBytes(free), ConvertBytes(total));
        this.EstimatedValue.Text = string.Format(this.Kind == TargetKind.Folder ? Properties.Resources.SummaryRestoreControl_Storage_TheseFiles : Properties.Resources.BackupDestinations_ThisBackup, ConvertBytes(estimated));
        this.EstimatedLegendItem.Visibility = estimated > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Hidden when zero.
        this.UsedByBackupsValue.Text = LegendValue(UI.Properties.Resources.BackupDestinations_Detail_UsedByBackups, usedByBackups);
        this.UsedByBackupsLegendItem.Visibility = usedByBackups > 0 ? Visibility.Visible : Visibility.Collapsed;
        this.OtherDataValue.Text = LegendValue(UI.Properties.Resources.BackupDestinations_OtherData, otherUsed);

        bool sufficient = missing <= 0;
        this.IsSpaceSufficient = sufficient;
        this.MissingLegendItem.Visibility = sufficient ? Visibility.Collapsed : Visibility.Visible;
        if (!sufficient)
        {
            this.MissingValue.Text = LegendValue(Properties.Resources.SummaryBackupControl_Storage_MissingSpace, missing);
        }

        return missing;
    }

    /// <summary>Builds a unit-explicit legend value: the series name, then the amount in parentheses.</summary>
    private static string LegendValue(string label, long bytes) => label + " (" + ConvertBytes(Math.Max(0L, bytes)) + ")";

    /// <summary>
    /// A short display name for the target's drive, used in the space display's title and in the verdict.
    /// Prefers the Display of the destination the target sits on, so the name matches the dropdown.
    /// Falls back to the bare drive root, never the whole path.
    /// </summary>
    private string DriveDisplayName()
    {
        string path = this.Path;
        foreach (var dest in _destinations)
        {
            if (IsPathUnderFolder(path, dest.Path))
            {
                return dest.Display;
            }
        }
        try
        {
            return System.IO.Path.GetPathRoot(path)?.TrimEnd('\\') ?? path;
        }
        catch
        {
            return path;
        }
    }

    private static string ConvertBytes(long bytes) => UI.Converter.Converter.ConvertBytes((ulong)Math.Max(0L, bytes), 2, true) ?? "0";
}
