using System.Windows;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    /// <summary>
    /// Host-agnostic entry point that shows the classic destination-add and edit dialogs, gated only
    /// by the host-passed options. Each method returns the new or edited destination, or null if the
    /// user cancelled.
    /// </summary>
    public static class BackupDestinationDialogs
    {
        /// <summary>
        /// The first-destination flow: presents only the effective types of <paramref name="options"/>.
        /// A single type goes straight to its dialog; several types are picked through
        /// <see cref="AddBackupDestinationDialog"/>; none allowed → no dialog (null).
        /// Returns the new destination, or null.
        /// </summary>
        public static BackupDestination? ShowAddFlow(IBackupDestinationEnvironment environment,
            BackupDestinationDialogOptions? options = null, Window? owner = null)
        {
            options ??= new BackupDestinationDialogOptions();
            var types = options.EffectiveTypes; // AllowedTypes ∩ availability
            if (types.Count == 1) return ShowAdd(types[0], environment, options, owner);
            if (types.Count == 0) return null; // nothing permitted — never silently offer other types
            var chooser = new AddBackupDestinationDialog(environment) { Options = options, Owner = owner };
            if (chooser.ShowDialog() != true) return null;
            return chooser.NewDestination;
        }

        /// <summary>Shows the classic dialog for a specific type. Returns the new destination, or null.</summary>
        public static BackupDestination? ShowAdd(BackupDestinationType type, IBackupDestinationEnvironment environment,
            BackupDestinationDialogOptions? options = null, Window? owner = null)
        {
            options ??= new BackupDestinationDialogOptions();
            if (!options.IsOffered(type)) return null;
            switch (type)
            {
                case BackupDestinationType.LocalFolder:
                {
                    var d = new AddLocalFolderDialog(environment) { Owner = owner, ShowSetAsPrimaryOption = options.AllowSetAsPrimary, ProposedBackupSize = options.ProposedBackupSize };
                    return d.ShowDialog() == true ? d.Result : null;
                }
                case BackupDestinationType.NetworkShare:
                {
                    var d = new AddNetworkShareDialog(environment) { Owner = owner, ShowSetAsPrimaryOption = options.AllowSetAsPrimary };
                    return d.ShowDialog() == true ? d.Result : null;
                }
                case BackupDestinationType.WebDav:
                {
                    var d = new AddWebDavDestinationDialog(environment) { Owner = owner, ShowSetAsPrimaryOption = options.AllowSetAsPrimary, ConnectionTestNote = options.ConnectionTestNote };
                    return d.ShowDialog() == true ? d.Result : null;
                }
                case BackupDestinationType.S3Compatible:
                {
                    var d = new AddS3DestinationDialog(environment) { Owner = owner, ShowSetAsPrimaryOption = options.AllowSetAsPrimary, ConnectionTestNote = options.ConnectionTestNote };
                    return d.ShowDialog() == true ? d.Result : null;
                }
                default:
                    return null;
            }
        }

        /// <summary>Unified Edit entry point for every destination type — re-opens the same per-type classic dialog
        /// in edit mode, pre-filled from <paramref name="existing"/>. The host replaces the destination in its list
        /// and persists the result. Returns the edited destination, or null if the user cancelled / the type is unsupported.</summary>
        public static BackupDestination? ShowEdit(BackupDestination existing, IBackupDestinationEnvironment environment,
            BackupDestinationDialogOptions? options = null, Window? owner = null)
        {
            options ??= new BackupDestinationDialogOptions();
            switch (existing.Type)
            {
                case BackupDestinationType.LocalFolder:
                {
                    var d = new AddLocalFolderDialog(environment, existing) { Owner = owner, ShowSetAsPrimaryOption = options.AllowSetAsPrimary, ProposedBackupSize = options.ProposedBackupSize };
                    return d.ShowDialog() == true ? d.Result : null;
                }
                case BackupDestinationType.NetworkShare:
                {
                    var d = new AddNetworkShareDialog(environment, existing) { Owner = owner, ShowSetAsPrimaryOption = options.AllowSetAsPrimary };
                    return d.ShowDialog() == true ? d.Result : null;
                }
                case BackupDestinationType.WebDav:
                {
                    var d = new AddWebDavDestinationDialog(environment, existing) { Owner = owner, ShowSetAsPrimaryOption = options.AllowSetAsPrimary, ConnectionTestNote = options.ConnectionTestNote };
                    return d.ShowDialog() == true ? d.Result : null;
                }
                case BackupDestinationType.S3Compatible:
                {
                    var d = new AddS3DestinationDialog(environment, existing) { Owner = owner, ShowSetAsPrimaryOption = options.AllowSetAsPrimary, ConnectionTestNote = options.ConnectionTestNote };
                    return d.ShowDialog() == true ? d.Result : null;
                }
                default:
                    return null;
            }
        }
    }
}
