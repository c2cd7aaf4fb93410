using System.Management;

namespace ROOT.CIMV2.Win32
{
    /// <summary>
    /// A WMI Win32_NetworkAdapter instance (typed wrapper in the style of mgmtclassgen's classes).
    /// </summary>
    public class NetworkAdapter
    {
        private readonly ManagementObject PrivateLateBoundObject;

        public NetworkAdapter(ManagementObject theObject)
        {
            PrivateLateBoundObject = theObject;
        }

        public uint Index => System.Convert.ToUInt32(PrivateLateBoundObject["Index"]);

        public string? Name => PrivateLateBoundObject["Name"] as string;

        public bool PhysicalAdapter => PrivateLateBoundObject["PhysicalAdapter"] is bool physical && physical;
    }
}
