/*
 * Shows the PnP devices found by the shared App.driverLoader as a two-level tree, classes and then
 * devices, with a fixed set of classes left out. The user can load an .inf driver for the selected
 * device. Refresh rescans and rebuilds the whole tree, a change of selection updates the info grid
 * and the Load button through UpdateButtons, and Load_Click installs the driver, waits, and calls
 * Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static MelsaRa.ShellConfig.Lib.DriverLoader;
using DialogResult = System.Windows.Forms.DialogResult;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace MelsaRa.ShellConfig.WinApp
{
    /// <summary>
    /// Interaction logic for DriverManager.xaml
    /// </summary>
    public partial class DriverManager : UserControl
    {
        public DriverManager()
        {
            InitializeComponent();
            // Scans on construction, on the UI thread, before the control is shown.
            Refresh();
        }

        private void Refresh()
        {
            // Refills the scan data held by App, which other parts of the app also read.
            App.driverLoader.Scan();

            // The tree is rebuilt from scratch, so the previous selection is lost.
            trvMenu.Items.Clear();

            // Keys are copied to a list, and classes appear in the order the dictionary returns
            // them.
            List<string> classNames = App.driverLoader.PnPClassNames_Device.Keys.ToList<string>();

            foreach (string className in classNames)
            {
                // The case-insensitive checks below skip these classes, so devices of, for
                // example, the Keyboard, Mouse or DiskDrive classes are not offered for a driver.
                if (className.Equals("Processor", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("PrintQueue", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("System", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("SoftwareDevice", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("Keyboard", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("Volume", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("DiskDrive", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("Mouse", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("HIDClass", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("Monitor", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("Firmware", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("VolumeSnapshot", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("Software", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("Computer", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("DellInstrumentation", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("SecurityDevices", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (className.Equals("AudioEndpoint", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                // Class nodes carry no Device, so selecting one makes GetSelectedDevice return
                // null and disables loading.
                MenuItem classItem = new MenuItem
                {
                    Title = className
                };

                trvMenu.Items.Add(classItem);

                foreach (Device device in App.driverLoader.PnPClassNames_Device[className])
                {
                    MenuItem deviceItem = new MenuItem
                    {
                        Title = device.Name,
                        Device = device
                    };
                    classItem.Items.Add(deviceItem);
                }
            }
        }

        private Device GetSelectedDevice()
        {
            // Returns null when nothing is selected or when a class node is selected.
            MenuItem menuItem = trvMenu.SelectedItem as MenuItem;

            if (menuItem == null)
                return null;

            if (menuItem.Device == null)
                return null;

            return menuItem.Device;
        }

        private void trvMenu_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            Device selectedDevice = GetSelectedDevice();

            if (selectedDevice == null)
            {
                // Hidden, not Collapsed, keeps the grid's layout space.
                DriverInfoGrid.Visibility = Visibility.Hidden;
                LoadDriver.IsEnabled = false;
            }
            else
            {
                DriverInfoGrid.Visibility = Visibility.Visible;
                LoadDriver.IsEnabled = true;
            }

            Driver.Text = selectedDevice?.Driver?.Description;
            Status.Text = selectedDevice?.Driver?.Status;
            // Uses the first hardware ID and falls back to the device ID; with no selection, null
            // is passed.
            Device.Text = GetFriendlyName(selectedDevice?.HardwareIDs?.FirstOrDefault() ?? selectedDevice?.DeviceId);
        }

        private void Load_Click(object sender, RoutedEventArgs e)
        {
            Device selectedDevice = GetSelectedDevice();

            if (selectedDevice == null)
                return;

            OpenFileDialog dialog = new OpenFileDialog
            {
                AddExtension = true,
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = ".inf",
                Filter = "INF (.inf)|*.inf",
                InitialDirectory = "x:\\"
            };

            // Uses the WinForms dialog, as the aliases at the top select; it is filtered to .inf
            // files and starts at x:\.
            DialogResult result = dialog.ShowDialog();

            if (result == DialogResult.OK)
            {
                // A device without a hardware ID cannot be targeted, so nothing is installed.
                string hardwareId = selectedDevice?.HardwareIDs?.FirstOrDefault();

                if (hardwareId == null)
                    return;

                // The outcome in the out parameter is discarded, and the tree is refreshed whether
                // or not the install worked.
                UpdateDriver(hardwareId, dialog.FileName, out _);

                // Blocks the UI thread for 3 seconds before rescanning, so the new tree shows the
                // device state after that wait.
                System.Threading.Thread.Sleep(3000);

                Refresh();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Sets the starting state on load: with no selection, the grid is hidden and Load is
            // disabled.
            UpdateButtons();
        }
    }
}
