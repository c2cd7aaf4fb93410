using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    /// <summary>
    /// Process-wide feature gate for the destination UI:
    /// <see cref="MultipleDestinations"/> comes from the host's license,
    /// <see cref="CloudDestinations"/> from the host's build scope. Local folders and network shares
    /// are always available; the cloud types only when <see cref="CloudDestinations"/> is set.
    /// </summary>
    public static class BackupDestinationFeatures
    {
        /// <summary>Host license gate: more than one destination (Local/Network/Cloud). Default true (unrestricted).</summary>
        public static bool MultipleDestinations { get; set; } = true;

        /// <summary>Host build scope: cloud destinations (S3/WebDAV) present in this product at all. Default true.</summary>
        public static bool CloudDestinations { get; set; } = true;

        /// <summary>
        /// <see cref="BackupDestinationType.LocalFolder"/> + <see cref="BackupDestinationType.NetworkShare"/> always; the two cloud types only with <see cref="CloudDestinations"/>.
        /// </summary>
        public static bool IsTypeAvailable(BackupDestinationType type) =>
            type switch
            {
                BackupDestinationType.WebDav or BackupDestinationType.S3Compatible => CloudDestinations,
                _ => true,
            };

        /// <summary>All destination types, in add-picker order.</summary>
        public static readonly IReadOnlyList<BackupDestinationType> AllTypes =
        [
            BackupDestinationType.LocalFolder,
            BackupDestinationType.NetworkShare,
            BackupDestinationType.WebDav,
            BackupDestinationType.S3Compatible,
        ];

        /// <summary>What the UI may offer: <see cref="AllTypes"/> gated by availability.</summary>
        public static IReadOnlyList<BackupDestinationType> AvailableTypes =>
            AllTypes.Where(IsTypeAvailable).ToList();

        /// <summary>Per-picker subset (<c>AllTypes ∩ availability ∩ caller-allowed</c>); a null caller set → just the availability set.</summary>
        public static IReadOnlyList<BackupDestinationType> Narrow(IReadOnlyList<BackupDestinationType>? hostAllowed) =>
            AllTypes.Where(t => IsTypeAvailable(t) && (hostAllowed == null || hostAllowed.Contains(t))).ToList();
    }
}
