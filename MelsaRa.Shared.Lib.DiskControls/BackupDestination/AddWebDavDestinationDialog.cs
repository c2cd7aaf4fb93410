using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Adds (or edits) a WebDAV destination: server URL, port, SSL, base path and account. "Test connection"
/// writes, reads and deletes a probe there (<see cref="WebDavDestinationConnector.TestAccessAsync"/>);
/// the password is saved through the host under the destination's credential key.
/// </summary>
public class AddWebDavDestinationDialog : Window
{
    private readonly IBackupDestinationEnvironment _environment;
    private readonly BackupDestination? _existing;
    private readonly TextBox _displayName;
    private readonly TextBox _serverUrl;
    private readonly TextBox _port;
    private readonly CheckBox _useSsl;
    private readonly TextBox _basePath;
    private readonly TextBox _username;
    private readonly PasswordBox _password;
    private readonly Button _test;
    private readonly TextBlock _status;
    private readonly TextBlock _note;
    private readonly CheckBox _setAsPrimary;

    public AddWebDavDestinationDialog(IBackupDestinationEnvironment environment, BackupDestination? existing = null)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _existing = existing;
        if (existing != null)
        {
            BackupDestinationUri.Rehydrate(existing);
        }

        string password = string.Empty;
        string username = existing?.WebDavUsername ?? string.Empty;
        if (existing != null && environment.TryGetCredential(existing.GetCredentialKey(), out var savedUser, out var savedPassword))
        {
            username = username.Length > 0 ? username : savedUser;
            password = savedPassword;
        }

        var panel = DestinationDialogForm.Begin(this, Properties.Resources.BackupDestinations_AddWebDav_Title,
            Properties.Resources.BackupDestinations_AddWebDav_Desc);
        _displayName = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_AddWebDav_DisplayName, existing?.Name ?? string.Empty);
        _serverUrl = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_AddWebDav_ServerUrl, existing?.WebDavServerUrl ?? string.Empty);
        _port = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_AddWebDav_Port, existing?.WebDavPort ?? string.Empty);
        _useSsl = DestinationDialogForm.AddCheck(panel, Properties.Resources.BackupDestinations_AddWebDav_UseSsl, existing?.WebDavUseSsl ?? true);
        _basePath = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_AddWebDav_BasePath, existing?.WebDavBasePath ?? string.Empty);
        _username = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_UserName, username);
        _password = DestinationDialogForm.AddPassword(panel, Properties.Resources.PasswordDialog_Password, password);
        (_test, _status, _note) = DestinationDialogForm.AddConnectionTest(panel);
        _setAsPrimary = DestinationDialogForm.AddSetAsPrimary(panel, existing);
        DestinationDialogForm.AddButtons(this, panel, Accept);

        _test.Click += async (_, _) =>
        {
            _test.IsEnabled = false;
            DestinationConnectionStatusView.ShowTesting(_status);
            var result = await WebDavDestinationConnector.TestAccessAsync(_serverUrl.Text.Trim(), _port.Text.Trim(), _useSsl.IsChecked == true,
                _basePath.Text.Trim(), _username.Text.Trim(), _password.Password);
            DestinationConnectionStatusView.Show(_status, result);
            _test.IsEnabled = true;
        };
    }

    /// <summary>Whether the "set as primary destination" box is offered.</summary>
    public bool ShowSetAsPrimaryOption
    {
        get => _setAsPrimary.Visibility == Visibility.Visible;
        set => _setAsPrimary.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The host's note under the connection-test status line; empty = none.</summary>
    public string ConnectionTestNote
    {
        get => _note.Text;
        set
        {
            _note.Text = value ?? string.Empty;
            _note.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>The added or edited destination once the dialog was confirmed.</summary>
    public BackupDestination? Result { get; private set; }

    private bool Accept()
    {
        string uri = WebDavDestinationConnector.BuildDestinationUri(_serverUrl.Text.Trim(), _port.Text.Trim(), _useSsl.IsChecked == true, _basePath.Text.Trim());
        if (uri.Length == 0)
        {
            DestinationConnectionStatusView.Show(_status, DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration));
            _serverUrl.Focus();
            return false;
        }

        var result = _existing ?? new BackupDestination { Type = BackupDestinationType.WebDav };
        result.WebDavServerUrl = _serverUrl.Text.Trim();
        result.WebDavPort = _port.Text.Trim();
        result.WebDavUseSsl = _useSsl.IsChecked == true;
        result.WebDavBasePath = _basePath.Text.Trim().Trim('/');
        result.WebDavUsername = _username.Text.Trim();
        result.PathOrUri = uri;
        result.Name = _displayName.Text.Trim().Length > 0 ? _displayName.Text.Trim() : uri;
        result.IsPrimary = ShowSetAsPrimaryOption ? _setAsPrimary.IsChecked == true : result.IsPrimary;
        _environment.SaveCredential(result.GetCredentialKey(), result.WebDavUsername, _password.Password);
        Result = result;
        return true;
    }
}
