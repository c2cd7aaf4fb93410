using System.Management;

namespace ROOT.CIMV2.Win32
{
    /// <summary>
    /// A WMI Win32_NetworkAdapterConfiguration instance (typed wrapper in the style of mgmtclassgen's classes).
    /// The methods return the WMI result: 0 = success, 1 = success, restart required, else an error.
    /// </summary>
    public class NetworkAdapterConfiguration
    {
        private readonly ManagementObject PrivateLateBoundObject;

        public NetworkAdapterConfiguration(ManagementObject theObject)
        {
            PrivateLateBoundObject = theObject;
        }

        public bool DHCPEnabled => PrivateLateBoundObject["DHCPEnabled"] is bool enabled && enabled;

        public string[] IPAddress => PrivateLateBoundObject["IPAddress"] as string[] ?? new string[0];

        public string[] IPSubnet => PrivateLateBoundObject["IPSubnet"] as string[] ?? new string[0];

        public string[] DefaultIPGateway => PrivateLateBoundObject["DefaultIPGateway"] as string[] ?? new string[0];

        public string[] DNSServerSearchOrder => PrivateLateBoundObject["DNSServerSearchOrder"] as string[] ?? new string[0];

        public uint EnableDHCP()
        {
            return Invoke("EnableDHCP", null);
        }

        public uint EnableStatic(string[] IPAddress, string[] SubnetMask)
        {
            ManagementBaseObject inParams = PrivateLateBoundObject.GetMethodParameters("EnableStatic");
            inParams["IPAddress"] = IPAddress;
            inParams["SubnetMask"] = SubnetMask;
            return Invoke("EnableStatic", inParams);
        }

        public uint SetGateways(string[] DefaultIPGateway, ushort[] GatewayCostMetric)
        {
            ManagementBaseObject inParams = PrivateLateBoundObject.GetMethodParameters("SetGateways");
            inParams["DefaultIPGateway"] = DefaultIPGateway;
            inParams["GatewayCostMetric"] = GatewayCostMetric;
            return Invoke("SetGateways", inParams);
        }

        public uint SetDNSServerSearchOrder(string[] DNSServerSearchOrder)
        {
            ManagementBaseObject inParams = PrivateLateBoundObject.GetMethodParameters("SetDNSServerSearchOrder");
            inParams["DNSServerSearchOrder"] = DNSServerSearchOrder;
            return Invoke("SetDNSServerSearchOrder", inParams);
        }

        private uint Invoke(string method, ManagementBaseObject? inParams)
        {
            ManagementBaseObject outParams = PrivateLateBoundObject.InvokeMethod(method, inParams, null);
            return System.Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
        }
    }
}
