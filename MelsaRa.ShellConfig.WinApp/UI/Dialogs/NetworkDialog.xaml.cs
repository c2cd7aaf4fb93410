/*
 * Connects to a WPA2 wireless network and sets an adapter's IP settings to DHCP or static values,
 * through the shared App.network object. The constructor starts a background thread that scans and
 * lists SSIDs, then binds the list and the physical adapters on the UI thread and selects the
 * first adapter. Selecting an adapter copies its current settings into the fields and radio
 * buttons. Apply writes the fields back to that adapter's configuration.
 */
using ManagedNativeWifi;
using MelsaRa.Shared.Lib.UI.Support;
using static MelsaRa.ShellConfig.Lib.Network;
using MelsaRa.ShellConfig.WinApp.Configuration;
using MelsaRa.ShellConfig.WinApp.Properties;
using ROOT.CIMV2.Win32;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.ShellConfig.WinApp.UI.Dialogs
{
    public partial class NetworkDialog : Window
    {
        public Thread rescanThread;

        public ObservableCollection<string> Networks { get; set; } = [];

        public NetworkDialog()
        {
            InitializeComponent();
            WindowEx.CenterWindow(this);

            // Scanning runs off the UI thread so the window can show before the scan completes.
            rescanThread = new Thread(() =>
            { 
                App.network.Scan();

                // The collection is replaced rather than filled, so it has to be bound again
                // afterwards.
                Networks = new ObservableCollection<string>(
                    App.network.NetworkIdentifiersSSID.Select(q => q.Ssid.ToString())
                );

                // Controls may only be touched on the UI thread, so binding is marshalled through
                // the dispatcher.
                Dispatcher.Invoke(() =>
                {
                    WlanSSIDs.ItemsSource = Networks;

                    // Devices with no adapter count as non-physical and are left out.
                    var availableNetworkDevices = App.network.NetworkDevices.Where(q => q.Adapter?.PhysicalAdapter ?? false);
                   
                    AvailableNetworkDevices.ItemsSource = availableNetworkDevices;

                    // Setting the index raises SelectionChanged, which loads that adapter's
                    // settings into the form.
                    if (availableNetworkDevices.Any()) AvailableNetworkDevices.SelectedIndex = 0;
                });

            });

            rescanThread.Start();
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            bool useHidden = HiddenNetwork.IsChecked == true;
            // A hidden network uses the typed name, trimmed so that whitespace alone counts as
            // empty. Otherwise the selected list item is used.
            string? ssidToConnect = useHidden ? HiddenSsid.Text.Trim() : WlanSSIDs.SelectedItem as string;

            if (string.IsNullOrEmpty(ssidToConnect))
            {
                MessageBox.Show(Properties.Resources.Network_SelectNetwork);
                return;
            }
            // Security is fixed to "wpa2" and the key comes from the password box in both cases.
            var res = useHidden
                ? App.network.ConnectToHiddenWireless(ssidToConnect, "wpa2", Wpa2Key.Password)
                : App.network.ConnectToWireless(ssidToConnect, "wpa2", Wpa2Key.Password);

            // A non-zero result is shown inside the localized failure text. The dialog closes
            // whether or not the connection succeeded.
            if (res != 0)
                MessageBox.Show(string.Format(Properties.Resources.Network_ConnectFailed, res));

            Close();
        }
        private void HiddenNetwork_Changed(object sender, RoutedEventArgs e)
        {
            bool isChecked = HiddenNetwork.IsChecked == true;

            HiddenSsid.IsEnabled = isChecked;
            // Only one SSID source is editable at a time.
            WlanSSIDs.IsEnabled = !isChecked;

            if (isChecked)
                HiddenSsid.Focus();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AvailableNetworkDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AvailableNetworkDevices.SelectedItem is not NetworkDeviceConfig deviceConfig) return;

            NetworkAdapterConfiguration? config = deviceConfig?.Configuration;

            if (config == null) return;

            // The handlers are called directly because setting IsChecked to a value it already has
            // raises no Checked event, and the address fields would then keep a stale enabled
            // state.
            if (config.DHCPEnabled)
            {
                Automatic.IsChecked = true;
                Automatic_Checked(this, new RoutedEventArgs());
            }
            else
            {
                Manual.IsChecked = true;
                Manual_Checked(this, new RoutedEventArgs());
            }

            // Each setting can hold several values, but only the first one is shown.
            if (config.IPAddress != null && config.IPAddress.Count() > 0)
            {
                ClientIpAddress.Address = config.IPAddress[0];
            }

            if (config.IPSubnet != null && config.IPSubnet.Count() > 0)
            {
                ClientIpSubnet.Address = config.IPSubnet[0];
            }

            if (config.DefaultIPGateway != null && config.DefaultIPGateway.Count() > 0)
            {
                ClientIpGateway.Address = config.DefaultIPGateway[0];
            }

            if (config.DNSServerSearchOrder != null && config.DNSServerSearchOrder.Count() > 0)
            {
                ClientIpDNS.Address = config.DNSServerSearchOrder[0];
            }
        }

        private void Automatic_Checked(object sender, RoutedEventArgs e)
        {
            // The null checks are needed because Checked can fire while the XAML is still loading,
            // before these fields are assigned.
            if (ClientIpAddress != null)
                ClientIpAddress.IsEnabled = false;

            if (ClientIpSubnet != null)
                ClientIpSubnet.IsEnabled = false;

            if (ClientIpGateway != null)
                ClientIpGateway.IsEnabled = false;

            if (ClientIpDNS != null)
                ClientIpDNS.IsEnabled = false;
        }

        private void Manual_Checked(object sender, RoutedEventArgs e)
        {
            if (ClientIpAddress != null)
                ClientIpAddress.IsEnabled = true;

            if (ClientIpSubnet != null)
                ClientIpSubnet.IsEnabled = true;

            if (ClientIpGateway != null)
                ClientIpGateway.IsEnabled = true;

            if (ClientIpDNS != null)
                ClientIpDNS.IsEnabled = true;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (AvailableNetworkDevices.SelectedItem is not NetworkDeviceConfig deviceConfig) return;

            NetworkAdapterConfiguration? config = deviceConfig?.Configuration;

            if (config == null) return;

            // Automatic enables DHCP, while Manual applies the four field values. If neither is
            // checked, nothing is changed.
            if (Automatic.IsChecked.GetValueOrDefault(false))
                config.EnableDHCP();

            if (Manual.IsChecked.GetValueOrDefault(false))
            {
                // Applies one address paired with one subnet mask.
                config.EnableStatic(new string[] { ClientIpAddress.Address }, new string[] { ClientIpSubnet.Address });
                // The single gateway is given metric 1.
                config.SetGateways(new string[] { ClientIpGateway.Address }, new ushort[] { 1 });
                config.SetDNSServerSearchOrder(new string[] { ClientIpDNS.Address });
            }
        }
    }
}
