/*
 * Lists the drive letters A to Z that no current drive uses and, on OK, adds the chosen letter as
 * a mount point to the partition of the supplied entry. The constructor fills the list once, so
 * letters freed or taken while the dialog is open are not reflected.
 */
using MelsaRa.Shared.Lib.UI.Support;
using static MelsaRa.ShellConfig.Lib.Partition;
using MelsaRa.ShellConfig.WinApp.UI.Support;
using ROOT.CIMV2.Win32;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.ShellConfig.WinApp.UI.Dialogs
{
    /// <summary>
    /// Interaktionslogik für AssignDialog.xaml
    /// </summary>
    public partial class AssignDialog : Window
    {
        public AssignDialog(PartitionEntry partitionEntry)
        {
            InitializeComponent();
            WindowEx.CenterWindow(this);

            for (char c = 'A'; c <= 'Z'; c++)
            {
                // Matches on the first character of each drive's root name, so "C:\" marks 'C' as
                // used.
                var usedLetter = DriveInfo.GetDrives().Any(d => d.Name[0] == c);

                if (!usedLetter)
                    DrivesList.Items.Add(c);
            }

            PartitionEntry = partitionEntry;
        }

        public PartitionEntry PartitionEntry { get; }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, OK does nothing and the dialog stays open.
            if (DrivesList.SelectedItem is not char letter) return;

            // The mount point is the letter plus a colon, e.g. "E:". With no partition, nothing is
            // added but the dialog still reports success.
            PartitionEntry.Partition?.AddMountPoint($"{letter}:");

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
