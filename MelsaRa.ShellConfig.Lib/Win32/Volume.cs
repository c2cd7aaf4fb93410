using System.Management;

namespace ROOT.CIMV2.Win32
{
    /// <summary>
    /// A WMI Win32_Volume instance (typed wrapper in the style of mgmtclassgen's classes).
    /// </summary>
    public class Volume
    {
        private readonly ManagementObject PrivateLateBoundObject;

        public Volume(ManagementObject theObject)
        {
            PrivateLateBoundObject = theObject;
        }

        public string? DeviceID => PrivateLateBoundObject["DeviceID"] as string;

        public string? DriveLetter => PrivateLateBoundObject["DriveLetter"] as string;

        /// <summary>Mounts the volume at the directory or drive letter ("X:"); 0 = success.</summary>
        public uint AddMountPoint(string Directory)
        {
            ManagementBaseObject inParams = PrivateLateBoundObject.GetMethodParameters("AddMountPoint");
            // Win32_Volume takes the mount point with its trailing backslash.
            inParams["Directory"] = Directory.EndsWith("\\") ? Directory : Directory + "\\";
            ManagementBaseObject outParams = PrivateLateBoundObject.InvokeMethod("AddMountPoint", inParams, null);
            return System.Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
        }
    }
}
