using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Adds (or edits) a network-share destination: server and share name, and the credentials when the
/// share asks for them (connected through the host and saved under the share's root path).
/// </summary>
public class AddNetworkShareDialog : Window
{
    private readonly IBackupDestinationEnvironment _environment;
    private readonly BackupDestination? _existing;
    private readonly TextBox _server;
    private readonly TextBox _share;
    private readonly TextBox _username;
    private readonly PasswordBox _password;
    private readonly TextBlock _status;
    private readonly CheckBox _setAsPrimary;

    public AddNetworkShareDialog(IBackupDestinationEnvironment environment, BackupDestination? existing = null)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _existing = existing;

        // \\server\share[\folder] → server, share\folder
        var parts = (existing?.PathOrUri ?? string.Empty).TrimStart('\\').Split('\\', 2);
        string server = parts[0];
        string share = parts.Length > 1 ? parts[1] : string.Empty;
        string username = string.Empty;
        string password = string.Empty;
        if (server.Length > 0 && share.Length > 0)
        {
            environment.TryGetCredential(ShareRoot(server, share), out username, out password);
        }

        var panel = DestinationDialogForm.Begin(this, Properties.Resources.BackupDestinations_AddNetworkShare_Title,
            Properties.Resources.BackupDestinations_Type_NetworkShare_Desc);
        _server = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_AddNetworkShare_ServerAddress, server);
        _share = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_AddNetworkShare_ShareName, share);

        DestinationDialogForm.AddText(panel, Properties.Resources.BackupDestinations_AddNetworkShare_ConnectionSettings, bold: true);
        DestinationDialogForm.AddText(panel, Properties.Resources.BackupDestinations_AddNetworkShare_ConnectionSettings_Desc);
        _username = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_UserName, username);
        _password = DestinationDialogForm.AddPassword(panel, Properties.Resources.PasswordDialog_Password, password);
        _status = DestinationDialogForm.AddText(panel, string.Empty);

        _setAsPrimary = DestinationDialogForm.AddSetAsPrimary(panel, existing);
        DestinationDialogForm.AddButtons(this, panel, Accept);
    }

    /// <summary>Whether the "set as primary destination" box is offered.</summary>
    public bool ShowSetAsPrimaryOption
    {
        get => _setAsPrimary.Visibility == Visibility.Visible;
        set => _setAsPrimary.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The added or edited destination once the dialog was confirmed.</summary>
    public BackupDestination? Result { get; private set; }

    private static string ShareRoot(string server, string share) =>
        @"\\" + server.Trim().Trim('\\') + @"\" + share.Trim().Trim('\\');

    /// <summary>Accepts the share once it is reachable: as it is, or after connecting with the credentials given.</summary>
    private bool Accept()
    {
        if (_server.Text.Trim().Length == 0 || _share.Text.Trim().Length == 0)
        {
            (_server.Text.Trim().Length == 0 ? _server : _share).Focus();
            return false;
        }

        string root = ShareRoot(_server.Text, _share.Text);
        string username = _username.Text.Trim();
        bool reachable = _environment.IsNetworkShareAccessible(root)
            || (username.Length > 0 && _environment.ConnectNetworkShare(root, username, _password.Password));
        if (!reachable)
        {
            _status.Text = Properties.Resources.BackupDestinations_ConnectionFailed;
            return false;
        }

        if (username.Length > 0)
        {
            _environment.SaveCredential(root, username, _password.Password);
        }

        var result = _existing ?? new BackupDestination { Type = BackupDestinationType.NetworkShare };
        result.PathOrUri = root;
        result.Name = root;
        result.IsPrimary = ShowSetAsPrimaryOption ? _setAsPrimary.IsChecked == true : result.IsPrimary;
        Result = result;
        return true;
    }
}
