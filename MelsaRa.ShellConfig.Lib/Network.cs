using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Xml.Linq;
using ManagedNativeWifi;
using ROOT.CIMV2.Win32;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// The network adapters with their IP configuration, and the wireless networks in reach.
    /// </summary>
    public class Network : Base
    {
        public class NetworkDeviceConfig
        {
            public NetworkAdapter? Adapter { get; set; }

            public NetworkAdapterConfiguration? Configuration { get; set; }
        }

        public ObservableCollection<NetworkDeviceConfig> NetworkDevices { get; } = new ObservableCollection<NetworkDeviceConfig>();

        /// <summary>The wireless networks in reach, one per SSID.</summary>
        public List<AvailableNetworkPack> NetworkIdentifiersSSID { get; private set; } = new List<AvailableNetworkPack>();

        public override void Scan()
        {
            NetworkDevices.Clear();

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
            {
                foreach (ManagementObject adapterObject in searcher.Get())
                {
                    NetworkAdapter adapter = new NetworkAdapter(adapterObject);
                    NetworkDeviceConfig device = new NetworkDeviceConfig { Adapter = adapter };

                    using (ManagementObjectSearcher configurations = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE Index = " + adapter.Index))
                    {
                        foreach (ManagementObject configuration in configurations.Get())
                        {
                            device.Configuration = new NetworkAdapterConfiguration(configuration);
                        }
                    }

                    NetworkDevices.Add(device);
                }
            }

            NetworkIdentifiersSSID = NativeWifi.EnumerateAvailableNetworks()
                .Where(network => network.Ssid.ToString().Length > 0)
                .GroupBy(network => network.Ssid.ToString())
                .Select(group => group.First())
                .ToList();

            _onFinished?.Invoke();
        }

        /// <summary>Connects to a network in reach. 0 = connected; 1 = not in reach; 2 = profile refused; 3 = connection failed.</summary>
        public int ConnectToWireless(string ssid, string auth, string key)
        {
            AvailableNetworkPack? network = NetworkIdentifiersSSID.FirstOrDefault(candidate => candidate.Ssid.ToString() == ssid);
            if (network == null)
            {
                return 1;
            }

            return Connect(network.Interface.Id, ssid, auth, key, false);
        }

        /// <summary>Connects to a network that does not broadcast its SSID, over the first WLAN interface; codes as <see cref="ConnectToWireless"/>.</summary>
        public int ConnectToHiddenWireless(string ssid, string auth, string key)
        {
            InterfaceInfo? wlanInterface = NativeWifi.EnumerateInterfaces().FirstOrDefault();
            if (wlanInterface == null)
            {
                return 1;
            }

            return Connect(wlanInterface.Id, ssid, auth, key, true);
        }

        // A profile named after the SSID: with a key "<auth>PSK" (WPA2PSK) and AES, without one an open network.
        private static int Connect(Guid interfaceId, string ssid, string auth, string key, bool hidden)
        {
            XNamespace ns = "http://www.microsoft.com/networking/WLAN/profile/v1";
            XElement authEncryption = new XElement(ns + "authEncryption",
                new XElement(ns + "authentication", string.IsNullOrEmpty(key) ? "open" : auth.ToUpperInvariant() + "PSK"),
                new XElement(ns + "encryption", string.IsNullOrEmpty(key) ? "none" : "AES"),
                new XElement(ns + "useOneX", "false"));
            XElement security = new XElement(ns + "security", authEncryption);
            if (!string.IsNullOrEmpty(key))
            {
                security.Add(new XElement(ns + "sharedKey",
                    new XElement(ns + "keyType", "passPhrase"),
                    new XElement(ns + "protected", "false"),
                    new XElement(ns + "keyMaterial", key)));
            }

            XElement profile = new XElement(ns + "WLANProfile",
                new XElement(ns + "name", ssid),
                new XElement(ns + "SSIDConfig",
                    new XElement(ns + "SSID", new XElement(ns + "name", ssid)),
                    new XElement(ns + "nonBroadcast", hidden ? "true" : "false")),
                new XElement(ns + "connectionType", "ESS"),
                new XElement(ns + "connectionMode", "auto"),
                new XElement(ns + "MSM", security));

            if (!NativeWifi.SetProfile(interfaceId, ProfileType.AllUser, profile.ToString(), null, true))
            {
                Diagnostics.Report(Diagnostics.Severity.Warning, nameof(Network), "The WLAN profile for " + ssid + " was refused");
                return 2;
            }

            if (!NativeWifi.ConnectNetwork(interfaceId, ssid, BssType.Infrastructure))
            {
                Diagnostics.Report(Diagnostics.Severity.Warning, nameof(Network), "Connecting to " + ssid + " failed");
                return 3;
            }

            return 0;
        }
    }
}
