/*
 * Lets the user unlock a BitLocker volume with one of its key protectors. The constructor fills
 * ProtectorList with the drive's protector types, leaving out the four TPM-based ones, and shows
 * any recovery key IDs. Changing the selection shows the matching input panel and, for an external
 * key, lists the drives that hold a .BEK file. OK builds the secret from the visible panel and
 * calls the matching unlock method on EncryptableVolume. It closes with DialogResult true only
 * when that call returns 0, and otherwise shows the code and stays open.
 */
namespace MelsaRa.ShellConfig.WinApp.UI.Dialogs
{
    using MelsaRa.Shared.Lib.UI.Support;
    using MelsaRa.ShellConfig.Lib;
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;


    /// <summary>
    /// Interaction logic for UnlockDialog.xaml
    /// </summary>
    public partial class UnlockDialog : Window
    {
        /// <summary>
        /// The drive passed to the constructor; OK_Click unlocks it through its EncryptableVolume.
        /// </summary>
        public BitlockerDrive BitlockerDrive { get; }

        public UnlockDialog(BitlockerDrive bitlockerDrive)
        {
            InitializeComponent();
            WindowEx.CenterWindow(this);
            BitlockerDrive = bitlockerDrive;

            // Each ID becomes one combo entry whose Tag holds the raw uint, which OK_Click and
            // ProtectorList_SelectionChanged switch on. The TPM, TPMPIN, TPMKey and TPMKeyPIN
            // types get no entry, and a type listed twice gets two entries.
            foreach (uint protectorType in bitlockerDrive.KeyProtectorIDs)
            {
                switch (protectorType)
                {
                    case (uint)BitlockerDrive.KeyProtectorTypeID.TPM:
                        break;
                    case (uint)BitlockerDrive.KeyProtectorTypeID.TPMPIN:
                        break;
                    case (uint)BitlockerDrive.KeyProtectorTypeID.TPMKey:
                        break;
                    case (uint)BitlockerDrive.KeyProtectorTypeID.TPMKeyPIN:
                        break;
                    default:
                        ComboBoxItem item = new ComboBoxItem
                        {
                            Content = BitlockerDrive.GetKeyProtectorType(protectorType),
                            Tag = protectorType
                        };

                        this.ProtectorList.Items.Add(item);
                        break;
                }
            }

            // The IDs are joined with ", " into the Unlock_RecoveryKeyId text, and the label is
            // made visible only when there is at least one ID.
            string[] RecoveryKeysIds = bitlockerDrive.RecoveryKeyIds.ToArray();
            if (RecoveryKeysIds.Length != 0)
            {
                RecoveryKeyId.Text = string.Format(Properties.Resources.Unlock_RecoveryKeyId, string.Join(", ", RecoveryKeysIds));
                RecoveryKeyId.Visibility = Visibility.Visible;
            }

            // Selecting the first entry raises SelectionChanged, which enables OK and shows the
            // panel for that protector type.
            if (ProtectorList.Items.Count > 0)
            {
                ProtectorList.SelectedIndex = 0;
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            ComboBoxItem comboBoxItem = (ComboBoxItem)ProtectorList.SelectedItem;
            // Starts as a failure code. A type with no case below, or an external key with no
            // drive chosen, therefore ends in the failure message instead of closing the dialog.
            uint unlockReturnCode = 1;

            switch ((uint)comboBoxItem.Tag)
            {
                case (uint)BitlockerDrive.KeyProtectorTypeID.NumericalPassword:
                    // The eight boxes are joined with no separator. Focus moves to the next box at
                    // 6 characters, so a full key is 8 × 6 = 48 characters, and anything shorter
                    // is refused before the volume is used.
                    string recoveryPassword = NumericalKey1.Text;
                    recoveryPassword += NumericalKey2.Text;
                    recoveryPassword += NumericalKey3.Text;
                    recoveryPassword += NumericalKey4.Text;
                    recoveryPassword += NumericalKey5.Text;
                    recoveryPassword += NumericalKey6.Text;
                    recoveryPassword += NumericalKey7.Text;
                    recoveryPassword += NumericalKey8.Text;

                    if (recoveryPassword.Length < 48)
                    {
                        MessageBox.Show(Properties.Resources.ErrorKeyToShort, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // A null EncryptableVolume yields 1, which is reported as a failure.
                    unlockReturnCode = BitlockerDrive.EncryptableVolume?.UnlockWithNumericalPassword(recoveryPassword) ?? 1;
                    break;
                case (uint)BitlockerDrive.KeyProtectorTypeID.Password:
                    unlockReturnCode = BitlockerDrive.EncryptableVolume?.UnlockWithPassPhrase(Password.Password) ?? 1;
                    break;
                case (uint)BitlockerDrive.KeyProtectorTypeID.TPM:
                    unlockReturnCode = 0;
                    break;
                case (uint)BitlockerDrive.KeyProtectorTypeID.ExternalKey:
                    if (Removable.SelectedItem is not ComboBoxItem removableItem)
                    {
                        break;
                    }

                    // The Tag holds the full .BEK path built in ProtectorList_SelectionChanged.
                    string pathToKey = (string)removableItem.Tag;

                    byte[] externalKey = null;
                    // Works in two steps: the key bytes are read from the file, then used to
                    // unlock. The unlock is tried only if the read returned 0 and produced bytes;
                    // otherwise the read's code, or 1, is what gets shown.
                    unlockReturnCode = BitlockerDrive.EncryptableVolume?.GetExternalKeyFromFile(pathToKey, out externalKey) ?? 1;
                    if (unlockReturnCode == 0 && externalKey != null)
                    {
                        unlockReturnCode = BitlockerDrive.EncryptableVolume?.UnlockWithExternalKey(externalKey) ?? 1;
                    }

                    break;
            }

            // Any nonzero code keeps the dialog open and shows the code, so the user can try
            // again.
            if (unlockReturnCode != 0)
            {
                MessageBox.Show(string.Format(Properties.Resources.Unlock_Failed, unlockReturnCode), Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void ProtectorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.ProtectorList.SelectedItem != null)
            {
                OK.IsEnabled = true;

                // Each handled type shows its own panel and collapses the other three. Types with
                // no case here leave the panels as they were.
                uint protectorType = (uint)((ComboBoxItem)ProtectorList.SelectedItem).Tag;

                switch (protectorType)
                {
                    case (uint)BitlockerDrive.KeyProtectorTypeID.NumericalPassword:
                        NumericalKeyProtector.Visibility = Visibility.Visible;
                        PasswordProtector.Visibility = Visibility.Collapsed;
                        TpmProtector.Visibility = Visibility.Collapsed;
                        KeyProtector.Visibility = Visibility.Collapsed;
                        break;
                    case (uint)BitlockerDrive.KeyProtectorTypeID.Password:
                        NumericalKeyProtector.Visibility = Visibility.Collapsed;
                        PasswordProtector.Visibility = Visibility.Visible;
                        TpmProtector.Visibility = Visibility.Collapsed;
                        KeyProtector.Visibility = Visibility.Collapsed;
                        break;
                    case (uint)BitlockerDrive.KeyProtectorTypeID.TPM:
                        TpmProtector.Visibility = Visibility.Visible;
                        PasswordProtector.Visibility = Visibility.Collapsed;
                        KeyProtector.Visibility = Visibility.Collapsed;
                        NumericalKeyProtector.Visibility = Visibility.Collapsed;
                        break;
                    case (uint)BitlockerDrive.KeyProtectorTypeID.ExternalKey:
                        PasswordProtector.Visibility = Visibility.Collapsed;
                        TpmProtector.Visibility = Visibility.Collapsed;
                        KeyProtector.Visibility = Visibility.Visible;
                        NumericalKeyProtector.Visibility = Visibility.Collapsed;

                        // Looks in the root of each drive for a key file named after the
                        // external-key entry of KeyProtectorTypeID_Map with its braces trimmed;
                        // for example, an entry "{X}" gives "X.BEK". Each drive where the file
                        // exists becomes an entry whose Content is the drive name and whose Tag is
                        // the full path.
                        foreach (DriveInfo drive in DriveInfo.GetDrives())
                        {
                            // An exception for one drive is caught so that the scan continues with
                            // the next drive.
                            try
                            {
                                uint externalKeyType = (uint)BitlockerDrive.KeyProtectorTypeID.ExternalKey;

                                string KeyPath = Path.Combine(drive.Name, BitlockerDrive.KeyProtectorTypeID_Map[externalKeyType].Trim('{', '}') + ".BEK");

                                if (File.Exists(KeyPath))
                                {
                                    ComboBoxItem item = new()
                                    {
                                        Content = drive.Name,
                                        Tag = KeyPath
                                    };

                                    Removable.Items.Add(item);
                                }
                            }
                            catch
                            {

                            }
                        }
                        break;
                }
            }
            else
            {
                // With no selection OK is disabled, because OK_Click reads the selected item's
                // Tag.
                OK.IsEnabled = false;
            }
        }

        private void ViewButton_Click(object sender, RoutedEventArgs e)
        {
            // Switches between the masked PasswordBox and the plain TextBox, copying the text
            // across on each switch so the newly shown control holds what was typed.
            if (PasswordText.Visibility == Visibility.Visible)
            {
                PasswordText.Visibility = Visibility.Collapsed;
                Password.Visibility = Visibility.Visible;
                Password.Password = PasswordText.Text;
            }
            else
            {
                Password.Visibility = Visibility.Collapsed;
                PasswordText.Visibility = Visibility.Visible;
                PasswordText.Text = Password.Password;
            }
        }

        private void NumericalKey_TextInput(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // Focus moves on only when a box holds exactly 6 characters, and the last box passes
            // focus to OK.
            if (textBox.Text.Length != 6)
            {
                return;
            }

            switch (textBox.Name)
            {
                case nameof(NumericalKey1):
                    NumericalKey2.Focus();
                    break;
                case nameof(NumericalKey2):
                    NumericalKey3.Focus();
                    break;
                case nameof(NumericalKey3):
                    NumericalKey4.Focus();
                    break;
                case nameof(NumericalKey4):
                    NumericalKey5.Focus();
                    break;
                case nameof(NumericalKey5):
                    NumericalKey6.Focus();
                    break;
                case nameof(NumericalKey6):
                    NumericalKey7.Focus();
                    break;
                case nameof(NumericalKey7):
                    NumericalKey8.Focus();
                    break;
                case nameof(NumericalKey8):
                    OK.Focus();
                    break;
            }
        }

        private void NumericalKey1_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }
    }
}
