/*
 * Lists the drives held by the shared App.bitLocker object and lets the user unlock the selected
 * one through UnlockDialog. The click handler silently returns unless the selection is a
 * BitlockerDrive with an encryptable volume whose protection status is 2.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.ShellConfig.WinApp.UI.Dialogs;
using MelsaRa.ShellConfig.Lib;

namespace MelsaRa.ShellConfig.WinApp
{
    /// <summary>
    /// Interaction logic for BitlockerWindow.xaml
    /// </summary>
    public partial class BitLockerWindow : UserControl
    {
        public BitLockerWindow()
        {
            InitializeComponent();
            BitlockerView.ItemsSource = App.bitLocker.Drives;
        }

        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            if (BitlockerView.SelectedItem is not BitlockerDrive bitlockerDrive)
            {
                return;
            }

            if (bitlockerDrive.EncryptableVolume == null)
            {
                return;
            }

            // 2: protection status unknown, the volume is locked
            if (bitlockerDrive.EncryptableVolume.ProtectionStatus != 2u)
            {
                return;
            }

            UnlockDialog unlockDialog = new UnlockDialog(bitlockerDrive);

            if (unlockDialog.ShowDialog() == true)
            {
                // Both scans run again only when the dialog returns true, so a cancelled unlock
                // triggers no rescan.
                App.bitLocker.Scan();
                App.targetSystem.Scan();
            }
        }
    }
}
