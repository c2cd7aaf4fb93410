/*
 * Holds one physical disk's number, size and identification strings, with an SSD flag, a numeric
 * bus type and a device path; the strings default to empty.
 */
namespace MelsaRa.SafeErase.Function.Core
{
    public class DriveInfo
    {
        public uint DiskNumber { get; set; }
        public long Size { get; set; }
        public string Vendor { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string Revision { get; set; } = string.Empty;
        public bool IsSSD { get; set; }
        public int BusType { get; set; }
        public string DevicePath { get; set; } = string.Empty;
    }
}
