using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Controls;
using Resources = MelsaRa.Shared.Lib.DiskControls.Properties.Resources;
using UiResources = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    /// <summary>
    /// ViewModel for a backup destination item in the management dialog.
    /// </summary>
    public class BackupDestinationItemViewModel : INotifyPropertyChanged
    {
        private BackupDestination _model;
        private bool _isSelected;

        /// <summary>
        /// True when priority UI is visible (global setting AND per-item option).
        /// </summary>
        public bool PriorityUiVisible { get; set; } = true;

        /// <summary>
        /// True to show the disk-space + estimated-backup legend (default). A host can hide it per item.
        /// </summary>
        public bool ShowLegend { get; set; } = true;

        /// <summary>
        /// Optional short tag shown as a pill next to the destination name. Empty = none.
        /// </summary>
        public string TagText { get; set; } = string.Empty;

        /// <summary>
        /// Optional tone for that tag pill.
        /// </summary>
        public PillTone TagTone { get; set; }

        public BackupDestinationItemViewModel(BackupDestination model)
        {
            _model = model;
        }

        /// <summary>
        /// The underlying model.
        /// </summary>
        public BackupDestination Model => _model;

        #region Properties from model

        public string Id => _model.Id;
        public string Name => _model.Name;
        public string PathOrUri => _model.PathOrUri;
        public BackupDestinationType Type => _model.Type;
        public BackupDestinationStatus Status => _model.Status;
        public bool IsPrimary => _model.IsPrimary;
        public int Priority => _model.Priority;
        public bool IsAvailable => _model.IsAvailable;
        public bool IsConfigured => _model.IsConfigured;

        /// <summary>True only when Primary badge should be visible.</summary>
        public bool ShowPrimaryBadge => IsPrimary && PriorityUiVisible;

        #endregion

        #region Unified-card flags

        /// <summary>
        /// Whether the card is clickable: a host selection list marks the enabled destinations
        /// selectable; the Manage view stays non-selectable. Drives card cursor + hover + border.
        /// </summary>
        public bool IsSelectable { get; set; }

        /// <summary>
        /// Fill-bar width: 440 (with the legend) or 360 (legend hidden).
        /// </summary>
        public double FillBarWidth => ShowLegend ? 440 : 360;

        /// <summary>
        /// When set, REPLACES the auto-generated <see cref="Subtitle"/>; empty = auto (TypeDisplay · path).
        /// </summary>
        public string? SubtitleOverride { get; set; }

        /// <summary>Subtitle line: type · path (the override when set).</summary>
        public string Subtitle => SubtitleOverride ?? $"{TypeDisplay}  ·  {PathOrUri}";

        private bool IsVolumeProtected =>
            VolumeSecurity.MeansProtected(EncryptionStatus);

        /// <summary>The destination's volume encryption state, set by the host at bind time — the input
        /// for the "Encrypted / NOT encrypted" badge.</summary>
        public VolumeEncryptionStatus EncryptionStatus { get; set; }

        /// <summary>True when the destination's backing device is removable/portable (set by the host at
        /// bind time) — combined with an unencrypted volume it drives the warning badge.</summary>
        public bool IsPortableDevice { get; set; }

        /// <summary>A removable device with no volume encryption (backup readable if the device is lost).
        /// A non-portable unencrypted drive needs no warning, and an encrypted portable device needs none either.</summary>
        public bool IsUnprotectedPortable =>
            IsPortableDevice && !IsVolumeProtected && EncryptionStatus != VolumeEncryptionStatus.NotApplicable;

        /// <summary>Show the encryption badge when the volume is protected, or when it is
        /// portable-and-unprotected (the warning, see <see cref="EncryptionBadgeIsWarning"/>).</summary>
        public bool ShowEncryptionBadge => IsVolumeProtected || IsUnprotectedPortable;

        /// <summary>True for the portable-and-unprotected warning state.</summary>
        public bool EncryptionBadgeIsWarning => IsUnprotectedPortable;

        /// <summary>The lock glyph — CLOSED lock when protected, OPEN lock otherwise.</summary>
        public string EncryptionBadgeGlyph => IsVolumeProtected ? "\uE72E" /* closed lock */ : "\uE785" /* open lock */;

        /// <summary>The (localized) state text — "Encrypted" when protected, "NOT encrypted" otherwise.</summary>
        public string EncryptionBadgeText =>
            IsVolumeProtected
                ? Resources.BackupDestinations_Badge_Encrypted
                : Resources.BackupDestinations_Badge_NotEncrypted;

        /// <summary>The badge label next to the action row: empty when protected, otherwise a
        /// non-breaking space followed by <see cref="EncryptionBadgeText"/>.</summary>
        public string EncryptionBadgeLabel =>
            IsVolumeProtected ? string.Empty : "\u00A0" + EncryptionBadgeText;

        /// <summary>The tag pill's visibility — true when <see cref="TagText"/> is non-empty.</summary>
        public bool ShowTag => !string.IsNullOrEmpty(TagText);

        #endregion

        /// <summary>
        /// Selection state for batch operations.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }

        #region Display helpers

        /// <summary>
        /// Formatted free space for display.
        /// </summary>
        public string FreeSpaceDisplay
        {
            get
            {
                if (_model.FreeSpace <= 0) return string.Empty;
                return string.Format(UiResources.BackupDestination_FreeSpace, FormatSize(_model.FreeSpace));
            }
        }

        /// <summary>
        /// Formatted total space for display.
        /// </summary>
        public string TotalSpaceDisplay
        {
            get
            {
                if (_model.TotalSpace <= 0) return string.Empty;
                return FormatSize(_model.TotalSpace);
            }
        }

        /// <summary>
        /// Formatted space used by backups for display.
        /// </summary>
        public string UsedByBackupsDisplay
        {
            get
            {
                if (_model.UsedByBackups <= 0) return string.Empty;
                return FormatSize(_model.UsedByBackups);
            }
        }

        /// <summary>
        /// Status display string.
        /// <see cref="BackupDestinationStatus.NotConfigured"/> → UiResources
        /// <c>BackupDestination_NotConfigured</c>.
        /// </summary>
        public string StatusDisplay => _model.Status switch
        {
            BackupDestinationStatus.Available => Resources.BackupDestinations_Status_Available,
            BackupDestinationStatus.NotAvailable => Resources.BackupDestinations_Status_NotAvailable,
            BackupDestinationStatus.NotConfigured => UiResources.BackupDestination_NotConfigured,
            _ => string.Empty
        };

        /// <summary>
        /// Type display string.
        /// </summary>
        public string TypeDisplay => GetTypeDisplay(_model.Type);

        public static string GetTypeDisplay(BackupDestinationType type) => type switch
        {
            BackupDestinationType.LocalFolder => Resources.BackupDestinations_Type_LocalFolder,
            BackupDestinationType.NetworkShare => Resources.BackupDestinations_Type_NetworkShare,
            BackupDestinationType.WebDav => Resources.BackupDestinations_Type_WebDav,
            BackupDestinationType.S3Compatible => Resources.BackupDestinations_Type_S3Compatible,
            _ => string.Empty
        };

        /// <summary>
        /// Priority display string.
        /// </summary>
        public string PriorityDisplay
        {
            get
            {
                if (_model.IsPrimary)
                {
                    return $"{_model.Priority + 1} ({Resources.BackupDestinations_Primary})";
                }
                return (_model.Priority + 1).ToString();
            }
        }

        /// <summary>
        /// True when the destination reports real capacity (total space above 0).
        /// </summary>
        public bool HasKnownCapacity => _model.TotalSpace > 0;

        /// <summary>% of the destination's TOTAL space in use at all (i.e. not free), floored at 0.</summary>
        public double TotalUsedPercentage
        {
            get
            {
                if (_model.TotalSpace <= 0) return 0;
                var used = _model.TotalSpace - _model.FreeSpace;
                if (used < 0) used = 0;
                return (used / (double)_model.TotalSpace) * 100;
            }
        }

        /// <summary>% of the destination's TOTAL space used by backups (within the larger used portion).</summary>
        public double BackupsUsedPercentage
        {
            get
            {
                if (_model.TotalSpace <= 0 || _model.UsedByBackups <= 0) return 0;
                return ((double)_model.UsedByBackups / _model.TotalSpace) * 100;
            }
        }

        /// <summary>% of the destination's TOTAL space used by OTHER (non-backup) data = used − backups (floored at 0).</summary>
        public double OtherUsedPercentage
        {
            get
            {
                var p = TotalUsedPercentage - BackupsUsedPercentage;
                return p > 0 ? p : 0;
            }
        }

        /// <summary>
        /// The estimated size of one more backup on this destination, set by the host. 0 = unknown.
        /// </summary>
        public long EstimatedBackupSize { get; set; }

        /// <summary>The estimated backup as % of the destination's TOTAL; 0 when unknown.</summary>
        public double EstimatedBackupPercentage =>
            _model.TotalSpace > 0 && EstimatedBackupSize > 0
                ? (EstimatedBackupSize / (double)_model.TotalSpace) * 100
                : 0;

        /// <summary>True when a known estimate should show its legend line (known capacity + an estimate).</summary>
        public bool ShowEstimatedLegend => EstimatedBackupSize > 0 && HasKnownCapacity;

        /// <summary>
        /// How many bytes the estimated backup is ABOVE this destination's free space
        /// (0 = fits, no estimate, or capacity unknown). Drives the missing-space legend item.
        /// </summary>
        public long MissingSpaceBytes
        {
            get
            {
                if (!HasKnownCapacity || EstimatedBackupSize <= 0) return 0;
                var missing = EstimatedBackupSize - _model.FreeSpace;
                return missing > 0 ? missing : 0;
            }
        }

        /// <summary>True when the estimated backup doesn't fit in this destination's free space.</summary>
        public bool ShowMissingSpaceLegend => MissingSpaceBytes > 0;

        /// <summary>"Missing space (N.N GB)".</summary>
        public string MissingSpaceLabel
        {
            get
            {
                var missing = MissingSpaceBytes;
                if (missing <= 0) return string.Empty;
                return Resources.SummaryBackupControl_Storage_MissingSpace + " (" + FormatSize(missing) + ")";
            }
        }

        /// <summary>Legend line for the estimated size of this backup.</summary>
        public string EstimatedBackupLabel
        {
            get
            {
                if (EstimatedBackupSize <= 0) return string.Empty;
                return string.Format(Resources.BackupDestinations_ThisBackup, FormatSize(EstimatedBackupSize));
            }
        }

        /// <summary>Capacity legend: one main line "Free X of Y", or the capacity-unknown text.</summary>
        public string CapacityCaption => HasKnownCapacity
            ? string.Format(Resources.BackupDestinations_FreeOfTotal, FormatSize(_model.FreeSpace), FormatSize(_model.TotalSpace))
            : Resources.BackupDestinations_CapacityUnknown;

        /// <summary>Backups legend line — shown only when backups are actually present on this destination.</summary>
        public bool ShowBackupsLegend => HasKnownCapacity && _model.UsedByBackups > 0;

        /// <summary>How much space backups occupy on this destination.</summary>
        public string UsedByBackupsLabel
        {
            get
            {
                if (_model.UsedByBackups <= 0) return string.Empty;
                return string.Format(Resources.BackupDestinations_Legend_Backups, FormatSize(_model.UsedByBackups));
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Command for "Set as primary destination" action.
        /// </summary>
        public ICommand? SetPrimaryCommand { get; set; }

        /// <summary>
        /// Command for "Edit" action.
        /// </summary>
        public ICommand? EditCommand { get; set; }

        /// <summary>
        /// Command for "Remove" action.
        /// </summary>
        public ICommand? RemoveCommand { get; set; }

        /// <summary>
        /// Command for "Move up" action.
        /// </summary>
        public ICommand? MoveUpCommand { get; set; }

        /// <summary>
        /// Command for "Move down" action.
        /// </summary>
        public ICommand? MoveDownCommand { get; set; }

        #endregion

        /// <summary>
        /// Refreshes all display properties from the model.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(PathOrUri));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(IsPrimary));
            OnPropertyChanged(nameof(Priority));
            OnPropertyChanged(nameof(FreeSpaceDisplay));
            OnPropertyChanged(nameof(StatusDisplay));
            OnPropertyChanged(nameof(PriorityDisplay));

            // The disk-space properties must refresh after each size stamp, or the bars never paint.
            OnPropertyChanged(nameof(HasKnownCapacity));
            OnPropertyChanged(nameof(TotalUsedPercentage));
            OnPropertyChanged(nameof(BackupsUsedPercentage));
            OnPropertyChanged(nameof(OtherUsedPercentage));
            OnPropertyChanged(nameof(EstimatedBackupPercentage));
            OnPropertyChanged(nameof(ShowEstimatedLegend));
            OnPropertyChanged(nameof(EstimatedBackupLabel));
            OnPropertyChanged(nameof(MissingSpaceBytes));
            OnPropertyChanged(nameof(ShowMissingSpaceLegend));
            OnPropertyChanged(nameof(MissingSpaceLabel));
            OnPropertyChanged(nameof(CapacityCaption));
            OnPropertyChanged(nameof(UsedByBackupsDisplay));
            OnPropertyChanged(nameof(UsedByBackupsLabel));
            OnPropertyChanged(nameof(ShowBackupsLegend));

            // The volume-encryption badge.
            OnPropertyChanged(nameof(ShowEncryptionBadge));
            OnPropertyChanged(nameof(EncryptionBadgeIsWarning));
            OnPropertyChanged(nameof(EncryptionBadgeGlyph));
            OnPropertyChanged(nameof(EncryptionBadgeText));
            OnPropertyChanged(nameof(EncryptionBadgeLabel));
        }

        private static string FormatSize(long bytes)
        {
            if (bytes >= 1099511627776) // TB
                return $"{bytes / 1099511627776.0:F1} TB";
            if (bytes >= 1073741824) // GB
                return $"{bytes / 1073741824.0:F1} GB";
            if (bytes >= 1048576) // MB
                return $"{bytes / 1048576.0:F1} MB";
            return $"{bytes / 1024.0:F1} KB";
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
