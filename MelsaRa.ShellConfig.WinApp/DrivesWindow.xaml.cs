using System.Windows;
using System.Windows.Controls;
using MelsaRa.ShellConfig.WinApp.UI.Dialogs;
using static MelsaRa.ShellConfig.Lib.Partition;

namespace MelsaRa.ShellConfig.WinApp
{
    /// <summary>
    /// Interaction logic for DrivesWindow.xaml
    /// </summary>
    public partial class DrivesWindow : UserControl
    {
        public DrivesWindow()
        {
            InitializeComponent();
            DrivesView.ItemsSource = App.partition.Partitions;
        }

        private void Assign_Click(object sender, RoutedEventArgs e)
        {
            if (DrivesView.SelectedItem is not PartitionEntry partitionEntry)
            {
                return;
            }

            AssignDialog assignDialog = new AssignDialog(partitionEntry);

            if (assignDialog.ShowDialog() == true)
            {
                App.partition.Scan();
            }
        }
    }
}
