using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    /// <summary>
    /// What the host wants the classic destination-add dialogs (Add Local Folder / Network Share /
    /// WebDAV / S3) to offer, per invocation. Leaving <see cref="AllowedTypes"/> null means "every
    /// available type"; otherwise the effective set is <c>AllowedTypes ∩ availability</c>. Availability
    /// (local/network always; cloud only when enabled in <see cref="BackupDestinationFeatures"/>) is
    /// library-owned and needs no configuration.
    /// </summary>
    public sealed record BackupDestinationDialogOptions
    {
        /// <summary>The types the host allows per invocation (null = all); narrowed by availability.</summary>
        public IReadOnlyList<BackupDestinationType> AllowedTypes { get; init; }

        /// <summary>Offer "Set as primary destination" inside the classic dialogs (first-destination flow). Default true.</summary>
        public bool ShowSetAsPrimaryOption { get; init; } = true;

        /// <summary>Estimated backup size in bytes for the local/network disk-space-needed warning/legend; 0 = no estimate.</summary>
        public long ProposedBackupSize { get; init; }

        /// <summary>Also offer the cloud types (WebDAV / S3) even when they are not available through
        /// <see cref="BackupDestinationFeatures"/>. <see cref="IsOffered"/> then reports them as offered.
        /// Has no effect where the cloud types are available anyway. Default false.</summary>
        public bool OfferCloudTypes { get; init; }

        /// <summary>Note shown on the WebDAV/S3 "Test Connection" status line. Empty = none.</summary>
        public string ConnectionTestNote { get; init; } = string.Empty;

        /// <summary>Whether the given type is permitted by the host options and offered here.</summary>
        public bool Allows(BackupDestinationType type) =>
            (AllowedTypes == null || AllowedTypes.Contains(type)) && IsOffered(type);

        /// <summary>The types to offer: the host's <see cref="AllowedTypes"/> ∩ what's offered here, in add-picker order.</summary>
        public IReadOnlyList<BackupDestinationType> EffectiveTypes =>
            BackupDestinationFeatures.AllTypes.Where(Allows).ToList();

        /// <summary>Whether a picker should offer this type: it is available here, OR the host opted into
        /// offering the cloud types per invocation.</summary>
        internal bool IsOffered(BackupDestinationType type) =>
            BackupDestinationFeatures.IsTypeAvailable(type) ||
            (OfferCloudTypes && type is BackupDestinationType.WebDav or BackupDestinationType.S3Compatible);

        /// <summary>Whether "set as primary" can be offered (per call + the global multi-destination gate).</summary>
        public bool AllowSetAsPrimary => ShowSetAsPrimaryOption && BackupDestinationFeatures.MultipleDestinations;
    }
}
