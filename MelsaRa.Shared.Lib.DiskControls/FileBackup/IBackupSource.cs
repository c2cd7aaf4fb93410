using System;
using System.ComponentModel;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup
{
    /// <summary>
    /// Contract for items displayed by <see cref="BackupSourceTilesView"/>. Each item is a backup location with
    /// a nullable Boolean selected state.
    /// </summary>
    public interface IBackupSource : INotifyPropertyChanged
    {
        /// <summary>
        /// Human readable primary display for the source (e.g. "Documents", user folder name...).
        /// </summary>
        string DisplayPath { get; }

        /// <summary>
        /// Fully qualified path for the source.
        /// </summary>
        string SourcePath { get; }

        /// <summary>
        /// Optional icon displayed at the header of the source card.
        /// </summary>
        ImageSource? Icon { get; }

        /// <summary>
        /// <see langword="true"/> to include this source in the backup; <see langword="false"/> to exclude; <see langword="null"/> for mixed/indeterminate state.
        /// </summary>
        bool? Selected { get; set; }

        /// <summary>
        /// Number of files found in this source, or <see langword="null"/> if not yet scanned.
        /// </summary>
        long? FilesCount { get; }

        /// <summary>
        /// Total size, in bytes, of the files found in this source, or <see langword="null"/> if not yet scanned.
        /// </summary>
        long? FilesLength { get; }

        /// <summary>
        /// Whether this source belongs to the common standard locations group.
        /// </summary>
        bool IsCommon { get; }

        /// <summary>
        /// Whether this source is rendered inside the OneDrive folders group.
        /// </summary>
        bool IsOneDrive => false;

        /// <summary>
        /// Whether this source represents an ad-hoc user-registered folder, removable from the UI.
        /// </summary>
        bool CanRemove { get; }

        /// <summary>
        /// Whether this source is currently being enumerated to compute its file stats.
        /// </summary>
        bool IsScanRunning => false;

        /// <summary>
        /// Whether this source is offered for selection.
        /// </summary>
        bool IsEnabled => true;

        /// <summary>
        /// Key used for alphabetical ordering. Defaults to the source path.
        /// </summary>
        string SortKey => SourcePath;

        /// <summary>
        /// Where this source is stored (e.g. "On this device" or "OneDrive - Personal"). <c>null</c> to hide.
        /// </summary>
        string? LocationText => null;

        /// <summary>
        /// Number of files held in the cloud, or <c>null</c> when unknown or unavailable.
        /// </summary>
        long? CloudFilesCount => null;

        /// <summary>
        /// Total size, in bytes, of the files held in the cloud, or <c>null</c> when unknown or unavailable.
        /// </summary>
        long? CloudFilesLength => null;

        /// <summary>
        /// Number of files that are currently stored locally on the device.
        /// </summary>
        long? LocalFilesCount => !FilesCount.HasValue ? null : Math.Max(0L, FilesCount.Value - (CloudFilesCount ?? 0L));

        /// <summary>
        /// Total size, in bytes, of the files that are currently stored locally on the device.
        /// </summary>
        long? LocalFilesLength => !FilesLength.HasValue ? null : Math.Max(0L, FilesLength.Value - (CloudFilesLength ?? 0L));

        /// <summary>
        /// Whether this source participates in a mutually exclusive OneDrive choice (e.g. Documents vs Desktop).
        /// </summary>
        bool IsExclusiveChoice => false;
    }
}
