// Stand-in for the ManagedNativeWifi library, which no registry here serves. It has the members MelsaRa.ShellConfig.Lib
// calls, with the library's own signatures, and does their work over the Native Wifi API (wlanapi.dll). Where the
// WLAN service is missing (a Windows PE without WLAN support) the enumerations are empty and the calls return false.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ManagedNativeWifi
{
    public enum ProfileType
    {
        AllUser = 0,
        GroupPolicy = 1,
        PerUser = 2,
    }

    public enum BssType
    {
        None = 0,
        Infrastructure = 1,
        Independent = 2,
        Any = 3,
    }

    public class InterfaceInfo
    {
        public Guid Id { get; }

        internal InterfaceInfo(Guid id)
        {
            Id = id;
        }
    }

    public class NetworkIdentifier
    {
        private readonly byte[] _rawBytes;

        internal NetworkIdentifier(byte[] rawBytes)
        {
            _rawBytes = rawBytes;
        }

        public override string ToString() => Encoding.UTF8.GetString(_rawBytes);
    }

    public class AvailableNetworkPack
    {
        public InterfaceInfo Interface { get; }

        public NetworkIdentifier Ssid { get; }

        internal AvailableNetworkPack(InterfaceInfo interfaceInfo, NetworkIdentifier ssid)
        {
            Interface = interfaceInfo;
            Ssid = ssid;
        }
    }

    public static class NativeWifi
    {
        public static IEnumerable<InterfaceInfo> EnumerateInterfaces()
        {
            List<InterfaceInfo> interfaces = new List<InterfaceInfo>();
            WithClient(client =>
            {
                if (WlanEnumInterfaces(client, IntPtr.Zero, out IntPtr list) != 0)
                {
                    return;
                }

                try
                {
                    // WLAN_INTERFACE_INFO_LIST: count, index, then WLAN_INTERFACE_INFO { GUID; WCHAR[256]; state } items.
                    int count = Marshal.ReadInt32(list);
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr item = list + 8 + i * 532;
                        byte[] guid = new byte[16];
                        Marshal.Copy(item, guid, 0, 16);
                        interfaces.Add(new InterfaceInfo(new Guid(guid)));
                    }
                }
                finally
                {
                    WlanFreeMemory(list);
                }
            });
            return interfaces;
        }

        public static IEnumerable<AvailableNetworkPack> EnumerateAvailableNetworks()
        {
            List<AvailableNetworkPack> networks = new List<AvailableNetworkPack>();
            foreach (InterfaceInfo interfaceInfo in EnumerateInterfaces())
            {
                WithClient(client =>
                {
                    Guid id = interfaceInfo.Id;
                    if (WlanGetAvailableNetworkList(client, ref id, 0, IntPtr.Zero, out IntPtr list) != 0)
                    {
                        return;
                    }

                    try
                    {
                        // WLAN_AVAILABLE_NETWORK_LIST: count, index, then WLAN_AVAILABLE_NETWORK items (628 bytes) with
                        // the DOT11_SSID (length, 32 bytes) after the 256-character profile name.
                        int count = Marshal.ReadInt32(list);
                        for (int i = 0; i < count; i++)
                        {
                            IntPtr ssid = list + 8 + i * 628 + 512;
                            byte[] bytes = new byte[Math.Min(32, Marshal.ReadInt32(ssid))];
                            Marshal.Copy(ssid + 4, bytes, 0, bytes.Length);
                            networks.Add(new AvailableNetworkPack(interfaceInfo, new NetworkIdentifier(bytes)));
                        }
                    }
                    finally
                    {
                        WlanFreeMemory(list);
                    }
                });
            }

            return networks;
        }

        public static bool SetProfile(Guid interfaceId, ProfileType profileType, string profileXml, string profileSecurity, bool overwrite)
        {
            const uint WlanProfileGroupPolicy = 1;
            const uint WlanProfileUser = 2;
            uint flags = profileType == ProfileType.GroupPolicy ? WlanProfileGroupPolicy : profileType == ProfileType.PerUser ? WlanProfileUser : 0;

            bool set = false;
            WithClient(client => set = WlanSetProfile(client, ref interfaceId, flags, profileXml, string.IsNullOrEmpty(profileSecurity) ? null : profileSecurity, overwrite, IntPtr.Zero, out _) == 0);
            return set;
        }

        public static bool ConnectNetwork(Guid interfaceId, string profileName, BssType bssType)
        {
            bool connected = false;
            WithClient(client =>
            {
                WLAN_CONNECTION_PARAMETERS parameters = new WLAN_CONNECTION_PARAMETERS
                {
                    wlanConnectionMode = 0, // wlan_connection_mode_profile
                    strProfile = profileName,
                    dot11BssType = (int)bssType,
                };
                connected = WlanConnect(client, ref interfaceId, ref parameters, IntPtr.Zero) == 0;
            });
            return connected;
        }

        // Opens a client handle to the WLAN service for the call; without the service (or wlanapi.dll) nothing is done.
        private static void WithClient(Action<IntPtr> action)
        {
            IntPtr client;
            try
            {
                if (WlanOpenHandle(2, IntPtr.Zero, out _, out client) != 0)
                {
                    return;
                }
            }
            catch (DllNotFoundException)
            {
                return;
            }

            try
            {
                action(client);
            }
            finally
            {
                WlanCloseHandle(client, IntPtr.Zero);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WLAN_CONNECTION_PARAMETERS
        {
            public int wlanConnectionMode;
            public string strProfile;
            public IntPtr pDot11Ssid;
            public IntPtr pDesiredBssidList;
            public int dot11BssType;
            public uint dwFlags;
        }

        [DllImport("wlanapi.dll")]
        private static extern uint WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanGetAvailableNetworkList(IntPtr hClientHandle, ref Guid pInterfaceGuid, uint dwFlags, IntPtr pReserved, out IntPtr ppAvailableNetworkList);

        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint WlanSetProfile(IntPtr hClientHandle, ref Guid pInterfaceGuid, uint dwFlags, string strProfileXml, string? strAllUserProfileSecurity, bool bOverwrite, IntPtr pReserved, out uint pdwReasonCode);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanConnect(IntPtr hClientHandle, ref Guid pInterfaceGuid, ref WLAN_CONNECTION_PARAMETERS pConnectionParameters, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr pMemory);
    }
}
