using System.IO;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;

namespace DiskControlsExample;

/// <summary>
/// Hosts the backup destination list and the backup file chooser in one window
/// (Windows: WPF). The destinations live in memory for the run.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        var app = new Application();
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/MelsaRa.Shared.Lib.UI;component/Themes/Theme.xaml"),
        });

        var environment = new ExampleEnvironment();
        var destinations = new BackupDestinationsControl(new InMemoryDestinationService(), environment)
        {
            EstimatedBackupSize = 2L * 1024 * 1024 * 1024,
        };

        var target = new SelectTargetFileControl
        {
            BrowseForFolderHandler = folder => environment.BrowseForFolder(folder),
        };
        // The host's part of a drive choice: the chosen folder becomes the target path's folder.
        target.DestinationChosen += (_, folder) =>
        {
            target.Path = Path.Combine(folder, Path.GetFileName(target.Path));
            target.UpdateStatus();
        };
        // Once the application runs, so the status update continues on the dispatcher's context.
        app.Startup += (_, _) =>
        {
            target.SetDestinations(DriveInfo.GetDrives().Where(d => d.IsReady).Select(d =>
                new SelectTargetFileControl.DestinationOption(d.Name, d.RootDirectory.FullName, d.TotalSize, d.AvailableFreeSpace, Available: true)));
            target.Init(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Backup.mbk"), 2UL * 1024 * 1024 * 1024);
        };

        var panel = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(target, Dock.Top);
        panel.Children.Add(target);
        panel.Children.Add(destinations);

        app.Run(new Window { Title = "Disk controls", Width = 760, Height = 720, Content = panel });
    }
}

/// <summary>The destinations, kept in a list in their priority order.</summary>
internal sealed class InMemoryDestinationService : IBackupDestinationService
{
    private readonly List<BackupDestination> _destinations = new();

    public List<BackupDestination> GetAll()
    {
        for (int i = 0; i < _destinations.Count; i++)
        {
            _destinations[i].Priority = i;
        }
        return _destinations.ToList();
    }

    public void Add(BackupDestination destination)
    {
        _destinations.Add(destination);
        if (destination.IsPrimary || _destinations.Count == 1)
        {
            SetPrimary(destination.Id);
        }
    }

    public void Update(BackupDestination destination)
    {
        int index = _destinations.FindIndex(d => d.Id == destination.Id);
        if (index >= 0)
        {
            _destinations[index] = destination;
            if (destination.IsPrimary)
            {
                SetPrimary(destination.Id);
            }
        }
    }

    public void Remove(string id) => _destinations.RemoveAll(d => d.Id == id);

    public void SetPrimary(string id)
    {
        foreach (var destination in _destinations)
        {
            destination.IsPrimary = destination.Id == id;
        }
    }

    public void MovePriority(string id, int direction)
    {
        int index = _destinations.FindIndex(d => d.Id == id);
        int target = index + Math.Sign(direction);
        if (index < 0 || target < 0 || target >= _destinations.Count)
        {
            return;
        }
        (_destinations[index], _destinations[target]) = (_destinations[target], _destinations[index]);
    }

    public void SaveChanges()
    {
        // Kept in memory for the run.
    }
}

/// <summary>Folder browsing, removable drives and credentials (in memory) for the dialogs.</summary>
internal sealed class ExampleEnvironment : IBackupDestinationEnvironment
{
    private readonly Dictionary<string, (string User, string Password)> _credentials = new(StringComparer.OrdinalIgnoreCase);

    public string BrowseForFolder(string initialPath)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = initialPath ?? string.Empty };
        return dialog.ShowDialog() == true ? dialog.FolderName : string.Empty;
    }

    public IReadOnlyList<RemovableDrive> GetRemovableDrives() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
            .Select(d => new RemovableDrive($"{d.VolumeLabel} ({d.Name.TrimEnd('\\')})", d.RootDirectory.FullName))
            .ToList();

    public bool TryGetCredential(string credentialKey, out string username, out string password)
    {
        bool found = _credentials.TryGetValue(credentialKey, out var credential);
        username = found ? credential.User : string.Empty;
        password = found ? credential.Password : string.Empty;
        return found;
    }

    public void SaveCredential(string credentialKey, string username, string password) =>
        _credentials[credentialKey] = (username, password);

    /// <summary>The example maps no drives: a share is usable when this session already reaches it.</summary>
    public bool ConnectNetworkShare(string uncShareRoot, string username, string password) => IsNetworkShareAccessible(uncShareRoot);

    public bool IsNetworkShareAccessible(string uncShareRoot) => Directory.Exists(uncShareRoot);
}
