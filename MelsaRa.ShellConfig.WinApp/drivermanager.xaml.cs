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
            Refresh();
        }

        private void Refresh()
        {
            App.driverLoader.Scan();

            trvMenu.Items.Clear();

            List<string> devices = App.driverLoader.PnPClassNames_Device.Keys.ToList<string>();

            foreach (string device in devices)
            {
                if (device.Equals("Processor", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("PrintQueue", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("System", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("SoftwareDevice", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("Keyboard", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("Volume", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("DiskDrive", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("Mouse", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("HIDClass", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("Monitor", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("Firmware", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("VolumeSnapshot", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("Software", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("Computer", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("DellInstrumentation", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("SecurityDevices", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (device.Equals("AudioEndpoint", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                MenuItem deviceItem = new MenuItem
                {
                    Title = device
                };

                trvMenu.Items.Add(deviceItem);

                foreach (Device drivedevice in App.driverLoader.PnPClassNames_Device[device])
                {
                    MenuItem subdeviceitem = new MenuItem
                    {
                        Title = drivedevice.Name,
                        Device = drivedevice
                    };
                    deviceItem.Items.Add(subdeviceitem);
                }
            }
        }

        private Device GetSelectedDevice()
        {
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

            DialogResult result = dialog.ShowDialog();

            if (result == DialogResult.OK)
            {
                string id = selectedDevice?.HardwareIDs?.FirstOrDefault();

                if (id == null)
                    return;

                UpdateDriver(id, dialog.FileName, out bool result2);

                System.Threading.Thread.Sleep(3000);

                Refresh();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateButtons();
        }
    }
}
