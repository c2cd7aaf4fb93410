/*
 * Lists the Windows installations from App.targetSystem and preselects the preferred one, or else
 * the first. Closing with a selection makes that installation's Fullpath the target root.
 */
namespace MelsaRa.ShellConfig.WinApp.UI.Dialogs
{
    using MelsaRa.Shared.Lib.UI.Support;
    using static MelsaRa.ShellConfig.Lib.TargetSystem;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for TargetOSDialog.xaml
    /// </summary>
    public partial class TargetOSDialog : Window
    {
        public TargetOSDialog()
        {
            InitializeComponent();
            WindowEx.CenterWindow(this);
            TargetListView.ItemsSource = App.targetSystem.WindowsList;

            if (App.targetSystem.PreferredWindows != null)
            {
                // The preferred entry is selected by matching it against the items taken from
                // WindowsList.
                TargetListView.SelectedItem = App.targetSystem.PreferredWindows;
            }
            else if (App.targetSystem.WindowsList.Count > 0)
            {
                // Preselect the first Windows so that OK without a click picks it
                TargetListView.SelectedIndex = 0;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing with nothing selected leaves the target root unchanged. With a selection,
            // SetTargetRoot gets its Fullpath before the window closes.
            WindowsSystem selectedSystem = TargetListView.SelectedItem as WindowsSystem;
            if (selectedSystem == null)
            {
                this.Close();
                return;
            }

            App.targetSystem.SetTargetRoot(selectedSystem.Fullpath);
            this.Close();
        }

        private void TargetListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            WindowsSystem selectedSystem = TargetListView.SelectedItem as WindowsSystem;
            if (selectedSystem == null)
            {
                return;
            }

            // Shows the selection as "Title (Fullpath)".
            this.SelectedVersion.Text = $"{selectedSystem.Title} ({selectedSystem.Fullpath})";
        }
    }
}
