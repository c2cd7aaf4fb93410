using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Adds (or edits) a local-folder destination: a folder typed or browsed for, or a connected USB drive
/// picked from the list; shows the free space there and whether the proposed backup fits.
/// </summary>
public class AddLocalFolderDialog : Window
{
    private readonly IBackupDestinationEnvironment _environment;
    private readonly BackupDestination? _existing;
    private readonly TextBox _folder;
    private readonly TextBlock _spaceInfo;
    private readonly CheckBox _setAsPrimary;
    private readonly StackPanel _drives;

    public AddLocalFolderDialog(IBackupDestinationEnvironment environment, BackupDestination? existing = null)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _existing = existing;

        var panel = DestinationDialogForm.Begin(this, Properties.Resources.BackupDestinations_AddLocalFolder_Title,
            Properties.Resources.BackupDestinations_AddLocalFolder_Information);

        DestinationDialogForm.AddText(panel, Properties.Resources.BackupDestinations_AddLocalFolder_SelectFolder, bold: true);
        DestinationDialogForm.AddText(panel, Properties.Resources.BackupDestinations_AddLocalFolder_SelectFolder_Desc);
        var row = new DockPanel();
        var browse = new Button { Content = Properties.Resources.BackupDestinations_Browse, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(browse, Dock.Right);
        row.Children.Add(browse);
        panel.Children.Add(new TextBlock { Text = Properties.Resources.BackupDestinations_AddLocalFolder_FolderPath, Margin = new Thickness(0, 4, 0, 2) });
        _folder = new TextBox { Text = existing?.PathOrUri ?? string.Empty, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        row.Children.Add(_folder);
        panel.Children.Add(row);
        _spaceInfo = DestinationDialogForm.AddText(panel, string.Empty);

        DestinationDialogForm.AddText(panel, Properties.Resources.BackupDestinations_AddLocalFolder_UsbDrives, bold: true);
        _drives = new StackPanel();
        panel.Children.Add(_drives);

        _setAsPrimary = DestinationDialogForm.AddSetAsPrimary(panel, existing);
        DestinationDialogForm.AddButtons(this, panel, Accept);

        browse.Click += (_, _) => Browse();
        _folder.TextChanged += (_, _) => UpdateSpaceInfo();
        Loaded += (_, _) =>
        {
            ListRemovableDrives();
            UpdateSpaceInfo();
        };
    }

    /// <summary>Whether the "set as primary destination" box is offered.</summary>
    public bool ShowSetAsPrimaryOption
    {
        get => _setAsPrimary.Visibility == Visibility.Visible;
        set => _setAsPrimary.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The expected backup size in bytes, for the fits / does-not-fit note; 0 = no estimate.</summary>
    public long ProposedBackupSize { get; set; }

    /// <summary>The added or edited destination once the dialog was confirmed.</summary>
    public BackupDestination? Result { get; private set; }

    private void Browse()
    {
        string chosen = _environment.BrowseForFolder(_folder.Text.Trim());
        if (!string.IsNullOrEmpty(chosen))
        {
            _folder.Text = chosen;
        }
    }

    private void ListRemovableDrives()
    {
        _drives.Children.Clear();
        var drives = _environment.GetRemovableDrives();
        if (drives.Count == 0)
        {
            _drives.Children.Add(new TextBlock { Text = Properties.Resources.BackupDestinations_AddLocalFolder_NoUsbDrives, Opacity = 0.7 });
            return;
        }

        foreach (var drive in drives)
        {
            var choice = new RadioButton { Content = drive.DisplayName, GroupName = "Drives", Margin = new Thickness(0, 2, 0, 2) };
            choice.Checked += (_, _) => _folder.Text = drive.RootPath;
            _drives.Children.Add(choice);
        }
    }

    private FileSystemProperties? VolumeOf(string path)
    {
        return string.IsNullOrWhiteSpace(path) ? null : new DriveInfoEx(path).FSProperties;
    }

    private void UpdateSpaceInfo()
    {
        var volume = VolumeOf(_folder.Text.Trim());
        if (volume?.FreeBytes is not long free)
        {
            _spaceInfo.Text = string.Empty;
            return;
        }

        string text = Properties.Resources.BackupDestinations_AddLocalFolder_SpaceInfo + ": " + Converter.ConvertBytes(free, 2, true);
        if (ProposedBackupSize > 0)
        {
            text += "  ·  " + (free >= ProposedBackupSize
                ? Properties.Resources.BackupDestinations_AddLocalFolder_FitsBackup
                : Properties.Resources.BackupDestinations_AddLocalFolder_NotEnoughForBackup);
        }
        _spaceInfo.Text = text;
    }

    private bool Accept()
    {
        string path = _folder.Text.Trim();
        if (path.Length == 0)
        {
            _folder.Focus();
            return false;
        }

        var volume = VolumeOf(path);
        var result = _existing ?? new BackupDestination { Type = BackupDestinationType.LocalFolder };
        result.PathOrUri = path;
        result.Name = BackupDestinationNaming.ForLocalFolder(path);
        result.IsPrimary = ShowSetAsPrimaryOption ? _setAsPrimary.IsChecked == true : result.IsPrimary;
        result.FreeSpace = volume?.FreeBytes ?? 0;
        result.TotalSpace = volume?.TotalBytes ?? 0;
        Result = result;
        return true;
    }
}
