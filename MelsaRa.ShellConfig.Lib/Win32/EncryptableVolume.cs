using System.Linq;
using System.Management;

namespace ROOT.CIMV2.Security.MicrosoftVolumeEncryption
{
    /// <summary>
    /// A WMI Win32_EncryptableVolume instance (typed wrapper in the style of mgmtclassgen's classes). The methods return
    /// the WMI result: 0 = success, else an HRESULT.
    /// </summary>
    public class EncryptableVolume
    {
        private readonly ManagementObject PrivateLateBoundObject;

        public EncryptableVolume(ManagementObject theObject)
        {
            PrivateLateBoundObject = theObject;
        }

        public string? DeviceID => PrivateLateBoundObject["DeviceID"] as string;

        public string? DriveLetter => PrivateLateBoundObject["DriveLetter"] as string;

        /// <summary>0 = protection off, 1 = on, 2 = unknown (the volume is locked).</summary>
        public uint ProtectionStatus => PrivateLateBoundObject["ProtectionStatus"] is uint status ? status : 2u;

        /// <summary>The IDs ("{GUID}") of the volume's key protectors (all types).</summary>
        public string[] GetKeyProtectors()
        {
            ManagementBaseObject inParams = PrivateLateBoundObject.GetMethodParameters("GetKeyProtectors");
            inParams["KeyProtectorType"] = 0u;
            ManagementBaseObject outParams = PrivateLateBoundObject.InvokeMethod("GetKeyProtectors", inParams, null);
            return outParams["VolumeKeyProtectorID"] as string[] ?? new string[0];
        }

        public uint GetKeyProtectorType(string VolumeKeyProtectorID)
        {
            ManagementBaseObject inParams = PrivateLateBoundObject.GetMethodParameters("GetKeyProtectorType");
            inParams["VolumeKeyProtectorID"] = VolumeKeyProtectorID;
            ManagementBaseObject outParams = PrivateLateBoundObject.InvokeMethod("GetKeyProtectorType", inParams, null);
            return System.Convert.ToUInt32(outParams["KeyProtectorType"]);
        }

        /// <summary>Unlocks with the 48-digit recovery password; it is passed on in the form WMI takes, eight groups of six digits joined by dashes.</summary>
        public uint UnlockWithNumericalPassword(string NumericalPassword)
        {
            string digits = new string(NumericalPassword.Where(char.IsDigit).ToArray());
            string password = digits.Length == 48 ? string.Join("-", Enumerable.Range(0, 8).Select(group => digits.Substring(group * 6, 6))) : NumericalPassword;
            return Invoke("UnlockWithNumericalPassword", "NumericalPassword", password);
        }

        public uint UnlockWithPassPhrase(string PassPhrase)
        {
            return Invoke("UnlockWithPassphrase", "Passphrase", PassPhrase);
        }

        public uint GetExternalKeyFromFile(string PathWithFileName, out byte[] ExternalKey)
        {
            ManagementBaseObject inParams = PrivateLateBoundObject.GetMethodParameters("GetExternalKeyFromFile");
            inParams["PathWithFileName"] = PathWithFileName;
            ManagementBaseObject outParams = PrivateLateBoundObject.InvokeMethod("GetExternalKeyFromFile", inParams, null);
            ExternalKey = outParams["ExternalKey"] as byte[] ?? new byte[0];
            return System.Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
        }

        public uint UnlockWithExternalKey(byte[] ExternalKey)
        {
            return Invoke("UnlockWithExternalKey", "ExternalKey", ExternalKey);
        }

        private uint Invoke(string method, string parameter, object value)
        {
            ManagementBaseObject inParams = PrivateLateBoundObject.GetMethodParameters(method);
            inParams[parameter] = value;
            ManagementBaseObject outParams = PrivateLateBoundObject.InvokeMethod(method, inParams, null);
            return System.Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
        }
    }
}
