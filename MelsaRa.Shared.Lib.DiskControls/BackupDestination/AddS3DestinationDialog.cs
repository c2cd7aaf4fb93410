using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Adds (or edits) an S3-compatible destination: service URL, bucket and access keys.
/// "Test connection" writes, reads and deletes a probe in the bucket
/// (<see cref="S3DestinationConnector.TestAccessAsync"/>) with only what the destination saves (the store finds
/// the region itself); the keys are saved through the host under the destination's credential key.
/// </summary>
public class AddS3DestinationDialog : Window
{
    private readonly IBackupDestinationEnvironment _environment;
    private readonly BackupDestination? _existing;
    private readonly TextBox _displayName;
    private readonly TextBox _serviceUrl;
    private readonly TextBox _bucket;
    private readonly TextBox _accessKeyId;
    private readonly PasswordBox _secret;
    private readonly CheckBox _useSsl;
    private readonly Button _test;
    private readonly TextBlock _status;
    private readonly TextBlock _note;
    private readonly CheckBox _setAsPrimary;

    public AddS3DestinationDialog(IBackupDestinationEnvironment environment, BackupDestination? existing = null)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _existing = existing;
        if (existing != null)
        {
            BackupDestinationUri.Rehydrate(existing);
        }

        string accessKeyId = string.Empty;
        string secret = string.Empty;
        if (existing != null)
        {
            environment.TryGetCredential(existing.GetCredentialKey(), out accessKeyId, out secret);
        }

        var panel = DestinationDialogForm.Begin(this, Properties.Resources.BackupDestinations_AddS3_Title,
            Properties.Resources.BackupDestinations_AddS3_Desc);
        _displayName = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_AddS3_DisplayName, existing?.Name ?? string.Empty);
        _serviceUrl = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_AddS3_ServiceUrl, existing?.S3Endpoint ?? string.Empty);
        _bucket = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_AddS3_BucketName, existing?.S3BucketName ?? string.Empty);
        _accessKeyId = DestinationDialogForm.AddField(panel, Properties.Resources.BackupDestinations_AddS3_AccessKeyId, accessKeyId ?? string.Empty);
        _secret = DestinationDialogForm.AddPassword(panel, Properties.Resources.BackupDestinations_AddS3_SecretAccessKey, secret ?? string.Empty);
        _useSsl = DestinationDialogForm.AddCheck(panel, Properties.Resources.BackupDestinations_AddS3_UseSsl, existing?.S3UseSsl ?? true);
        (_test, _status, _note) = DestinationDialogForm.AddConnectionTest(panel);
        _setAsPrimary = DestinationDialogForm.AddSetAsPrimary(panel, existing);
        DestinationDialogForm.AddButtons(this, panel, Accept);

        _test.Click += async (_, _) =>
        {
            _test.IsEnabled = false;
            DestinationConnectionStatusView.ShowTesting(_status);
            var result = await S3DestinationConnector.TestAccessAsync(_serviceUrl.Text.Trim(), string.Empty, _bucket.Text.Trim(),
                string.Empty, _accessKeyId.Text.Trim(), _secret.Password, _useSsl.IsChecked == true);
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
        string uri = S3DestinationConnector.BuildDestinationUri(_serviceUrl.Text.Trim(), _bucket.Text.Trim(), _useSsl.IsChecked == true);
        if (uri.Length == 0 || _bucket.Text.Trim().Length == 0)
        {
            DestinationConnectionStatusView.Show(_status, DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration));
            _serviceUrl.Focus();
            return false;
        }

        var result = _existing ?? new BackupDestination { Type = BackupDestinationType.S3Compatible };
        result.S3Endpoint = _serviceUrl.Text.Trim();
        result.S3BucketName = _bucket.Text.Trim();
        result.S3UseSsl = _useSsl.IsChecked == true;
        result.PathOrUri = uri;
        result.Name = _displayName.Text.Trim().Length > 0 ? _displayName.Text.Trim() : result.S3BucketName;
        result.IsPrimary = ShowSetAsPrimaryOption ? _setAsPrimary.IsChecked == true : result.IsPrimary;
        _environment.SaveCredential(result.GetCredentialKey(), _accessKeyId.Text.Trim(), _secret.Password);
        Result = result;
        return true;
    }
}
