using System.Collections.Generic;
using ROOT.CIMV2.Security.MicrosoftVolumeEncryption;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// A BitLocker-protected volume and its key protectors.
    /// </summary>
    public class BitlockerDrive
    {
        /// <summary>The protector types of Win32_EncryptableVolume.GetKeyProtectorType.</summary>
        public enum KeyProtectorTypeID : uint
        {
            Unknown = 0,
            TPM = 1,
            ExternalKey = 2,
            NumericalPassword = 3,
            TPMPIN = 4,
            TPMKey = 5,
            TPMKeyPIN = 6,
            PublicKey = 7,
            Password = 8,
        }

        public BitlockerDrive(EncryptableVolume encryptableVolume)
        {
            EncryptableVolume = encryptableVolume;

            foreach (string protectorId in encryptableVolume.GetKeyProtectors())
            {
                uint type = encryptableVolume.GetKeyProtectorType(protectorId);
                KeyProtectorTypeID_Map[type] = protectorId;

                if (type == (uint)KeyProtectorTypeID.NumericalPassword)
                {
                    recoveryKeyIds.Add(protectorId);
                }
            }
        }

        public EncryptableVolume? EncryptableVolume { get; }

        /// <summary>Protector type → protector ID ("{GUID}"; an external key file is named after it: GUID.BEK).</summary>
        public Dictionary<uint, string> KeyProtectorTypeID_Map { get; } = new Dictionary<uint, string>();

        /// <summary>The protector types the volume has.</summary>
        public IEnumerable<uint> KeyProtectorIDs => KeyProtectorTypeID_Map.Keys;

        /// <summary>The IDs of the recovery-password protectors (the ID the recovery key is filed under).</summary>
        public IEnumerable<string> RecoveryKeyIds => recoveryKeyIds;

        private readonly List<string> recoveryKeyIds = new List<string>();

        public string GetKeyProtectorType(uint type)
        {
            switch ((KeyProtectorTypeID)type)
            {
                case KeyProtectorTypeID.TPM: return "TPM";
                case KeyProtectorTypeID.ExternalKey: return "Startup key";
                case KeyProtectorTypeID.NumericalPassword: return "Recovery key";
                case KeyProtectorTypeID.TPMPIN: return "TPM and PIN";
                case KeyProtectorTypeID.TPMKey: return "TPM and startup key";
                case KeyProtectorTypeID.TPMKeyPIN: return "TPM, PIN and startup key";
                case KeyProtectorTypeID.PublicKey: return "Certificate";
                case KeyProtectorTypeID.Password: return "Password";
                default: return "Unknown";
            }
        }

        public override string ToString() => $"{EncryptableVolume?.DriveLetter} {EncryptableVolume?.DeviceID}".Trim();
    }
}
