using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.Shared.Lib.Support
{
    /// <summary>
    /// Security facts about the volume a backup destination lies on: its BitLocker state and whether its
    /// device is portable (removable media, or a disk on USB/1394/SD/MMC). The portable answers are cached
    /// per drive until <see cref="InvalidatePortableCache"/> (drives come and go).
    /// </summary>
    public static class VolumeSecurity
    {
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        private const int StorageDeviceProperty = 0;
        private const int PropertyStandardQuery = 0;
        private const int BusType1394 = 0x4;
        private const int BusTypeUsb = 0x7;
        private const int BusTypeSd = 0xC;
        private const int BusTypeMmc = 0xD;

        private static readonly Dictionary<string, bool> _portableCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Forgets the cached portable answers (after a volume arrived or left).</summary>
        public static void InvalidatePortableCache()
        {
            lock (_portableCache)
            {
                _portableCache.Clear();
            }
        }

        /// <summary>
        /// The encryption state of the local volume holding <paramref name="pathOrUri"/>;
        /// <see cref="VolumeEncryptionStatus.NotApplicable"/> for shares and URIs.
        /// </summary>
        public static VolumeEncryptionStatus GetEncryptionStatus(string pathOrUri)
        {
            string? drive = LocalDriveRoot(pathOrUri);
            if (drive == null)
            {
                return VolumeEncryptionStatus.NotApplicable;
            }

            try
            {
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null)
                {
                    return VolumeEncryptionStatus.Unknown;
                }
                dynamic shell = Activator.CreateInstance(shellType)!;
                try
                {
                    object? value = shell.NameSpace(drive)?.Self.ExtendedProperty("System.Volume.BitLockerProtection");
                    return value == null ? VolumeEncryptionStatus.Unknown : FromShellValue(Convert.ToInt32(value));
                }
                finally
                {
                    Marshal.FinalReleaseComObject(shell);
                }
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidCastException || ex is FormatException || ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                return VolumeEncryptionStatus.Unknown;
            }
        }

        /// <summary>True when the state means the data is encrypted and protection is on.</summary>
        public static bool MeansProtected(VolumeEncryptionStatus status)
        {
            return status == VolumeEncryptionStatus.Encrypted || status == VolumeEncryptionStatus.Locked;
        }

        /// <summary>True when the local volume holding <paramref name="pathOrUri"/> is on a removable or portable device.</summary>
        public static bool IsPortableDevice(string pathOrUri)
        {
            string? drive = LocalDriveRoot(pathOrUri);
            if (drive == null)
            {
                return false;
            }

            lock (_portableCache)
            {
                if (_portableCache.TryGetValue(drive, out bool cached))
                {
                    return cached;
                }
            }

            bool portable;
            try
            {
                portable = new DriveInfo(drive).DriveType == DriveType.Removable || IsOnPortableBus(drive);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException)
            {
                portable = false;
            }

            lock (_portableCache)
            {
                _portableCache[drive] = portable;
            }
            return portable;
        }

        /// <summary>Values of System.Volume.BitLockerProtection.</summary>
        private static VolumeEncryptionStatus FromShellValue(int value) => value switch
        {
            1 => VolumeEncryptionStatus.Encrypted,
            2 => VolumeEncryptionStatus.NotEncrypted,
            3 => VolumeEncryptionStatus.Encrypting,
            4 => VolumeEncryptionStatus.Decrypting,
            5 => VolumeEncryptionStatus.Suspended,
            6 => VolumeEncryptionStatus.Locked,
            _ => VolumeEncryptionStatus.Unknown,
        };

        /// <summary>"X:\" for a path on a local drive letter; null for UNC paths, URIs and anything else.</summary>
        private static string? LocalDriveRoot(string pathOrUri)
        {
            if (string.IsNullOrEmpty(pathOrUri) || pathOrUri.Length < 2 || pathOrUri[1] != ':' || !char.IsLetter(pathOrUri[0]))
            {
                return null;
            }
            if (pathOrUri.Length > 2 && pathOrUri[2] != '\\' && pathOrUri[2] != '/')
            {
                return null;
            }
            return char.ToUpperInvariant(pathOrUri[0]) + ":\\";
        }

        /// <summary>Asks the disk behind the volume for its bus (IOCTL_STORAGE_QUERY_PROPERTY, no admin rights needed).</summary>
        private static bool IsOnPortableBus(string driveRoot)
        {
            using SafeFileHandle volume = CreateFile(@"\\.\" + driveRoot.TrimEnd('\\'), 0, 3 /* share read|write */, IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero);
            if (volume.IsInvalid)
            {
                return false;
            }

            var query = new STORAGE_PROPERTY_QUERY { PropertyId = StorageDeviceProperty, QueryType = PropertyStandardQuery };
            var buffer = new byte[1024];
            if (!DeviceIoControl(volume, IOCTL_STORAGE_QUERY_PROPERTY, ref query, Marshal.SizeOf<STORAGE_PROPERTY_QUERY>(),
                    buffer, buffer.Length, out int returned, IntPtr.Zero) || returned < 32)
            {
                return false;
            }

            // STORAGE_DEVICE_DESCRIPTOR: BusType (STORAGE_BUS_TYPE) at offset 28.
            int busType = BitConverter.ToInt32(buffer, 28);
            return busType == BusTypeUsb || busType == BusType1394 || busType == BusTypeSd || busType == BusTypeMmc;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_PROPERTY_QUERY
        {
            public int PropertyId;
            public int QueryType;
            public byte AdditionalParameters;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, ref STORAGE_PROPERTY_QUERY lpInBuffer, int nInBufferSize,
            byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);
    }
}
