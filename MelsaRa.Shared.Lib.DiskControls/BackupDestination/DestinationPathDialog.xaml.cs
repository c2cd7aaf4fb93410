/*
 * Hosts a destination editor in a modal window whose OK button follows the editor's validity;
 * every editor change re-evaluates OK and then runs the caller's callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.DiskControls.Properties;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>Dialog that hosts a backup-destination editor and confirms it with OK once the editor is valid.</summary>
public partial class DestinationPathDialog : Window
{
    private readonly SelectTargetFileControl _editor;

    public DestinationPathDialog(SelectTargetFileControl editor, Action onEditorChanged)
    {
        InitializeComponent();
        this.CenterWindow();
        _editor = editor;

        _editor.UpdateButtonsCallback = () =>
        {
            OKButton.IsEnabled = _editor.IsValid;
            onEditorChanged?.Invoke();
        };

        EditorHost.Content = _editor;
        // Seeds the button from the editor's current validity rather than waiting for its first
        // update callback.
        OKButton.IsEnabled = _editor.IsValid;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        if (!_editor.IsValid)
            return;

        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
