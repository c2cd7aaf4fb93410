using System.Collections.ObjectModel;
using System.Management;
using ROOT.CIMV2.Security.MicrosoftVolumeEncryption;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// The BitLocker-protected volumes of this PC.
    /// </summary>
    public class BitLocker : Base
    {
        private const string EncryptionNamespace = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

        public ObservableCollection<BitlockerDrive> Drives { get; } = new ObservableCollection<BitlockerDrive>();

        public override void Scan()
        {
            lock (ScanCollectionLock)
            {
                Drives.Clear();
            }

            try
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(EncryptionNamespace), new ObjectQuery("SELECT * FROM Win32_EncryptableVolume"));
                foreach (ManagementObject volume in searcher.Get())
                {
                    BitlockerDrive drive = new BitlockerDrive(new EncryptableVolume(volume));
                    if (drive.KeyProtectorTypeID_Map.Count > 0)
                    {
                        lock (ScanCollectionLock)
                        {
                            Drives.Add(drive);
                        }
                    }
                }
            }
            catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.InvalidNamespace)
            {
                // The image carries no BitLocker support (WinPE-SecureStartup): no volume can be unlocked here.
                Diagnostics.Report(Diagnostics.Severity.Warning, nameof(BitLocker), "BitLocker WMI provider not available: " + ex.Message, ex);
            }

            _onFinished?.Invoke();
        }
    }
}
