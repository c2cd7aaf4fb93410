/*
 * Raises AddFolderRequested or AddFileRequested from its two click handlers, so subscribers carry
 * out the add. After loading, it replaces the folder and file icon templates with host resources
 * when they exist.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup;

public partial class AddSourceMenu : UserControl
{
    public event EventHandler? AddFolderRequested;
    public event EventHandler? AddFileRequested;

    public AddSourceMenu()
    {
        InitializeComponent();
        // The lookup waits for Loaded so it can reach the resources of the hosting element.
        Loaded += (_, _) => UseHostIcons();
    }

    private void UseHostIcons()
    {
        if (TryFindResource("Backup.AddFolder") is DataTemplate folderTemplate)
            FolderIcon.ContentTemplate = folderTemplate;

        if (TryFindResource("Backup.AddFile") is DataTemplate fileTemplate)
            FileIcon.ContentTemplate = fileTemplate;
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        AddFolderRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AddFile_Click(object sender, RoutedEventArgs e)
    {
        AddFileRequested?.Invoke(this, EventArgs.Empty);
    }
}
