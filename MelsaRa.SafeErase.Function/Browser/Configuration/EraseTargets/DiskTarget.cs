using System;
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets
{
    /// <summary>
    /// Erase target for a whole physical disk.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
    public class DiskTarget : EraseTarget
    {
        /// <summary>
        /// Parameterless constructor for XML serialization.
        /// </summary>
        public DiskTarget() { }

        /// <summary>
        /// The disk number.
        /// </summary>
        [XmlElement("DiskId")]
        public int DiskId { get; set; }

        [XmlElement("DiskName")]
        public string DiskName { get; set; }

        [XmlElement("SerialNumber")]
        public string SerialNumber { get; set; }

        [XmlElement("VendorName")]
        public string VendorName { get; set; }

        [XmlElement("Revision")]
        public string Revision { get; set; }

        /// <summary>
        /// The raw Windows STORAGE_BUS_TYPE of the disk.
        /// </summary>
        [XmlIgnore]
        public int StorageBusType { get; set; }

        [XmlElement("DiskType")]
        public XmlDiskType DiskType { get; set; }

        [XmlElement("BusType")]
        public XmlBusType BusType { get; set; }

        [XmlIgnore]
        public DiskConnection Connection { get; set; }

        /// <summary>
        /// Device-level metadata of the disk (model, serial, size).
        /// </summary>
        [XmlIgnore]
        public StorageDeviceInfo Device { get; set; }

        [XmlIgnore]
        public DetectedOperatingSystem DetectedOperatingSystem { get; set; }

        /// <summary>
        /// The asset tag the operator gave the disk for the erasure record.
        /// </summary>
        [XmlIgnore]
        public string AssetTag { get; set; }

        /// <summary>
        /// What becomes of the disk after the erase, for the erasure record.
        /// </summary>
        [XmlIgnore]
        public RecordDisposition? Disposition { get; set; }

        /// <summary>
        /// Whether an empty file system is written after a complete erase.
        /// </summary>
        [XmlIgnore]
        public bool FormatAfterErase { get; set; }

        [XmlIgnore]
        public bool IsHotplug { get; set; }

        /// <summary>
        /// The disk holds the running Windows: it can only be erased from the rescue environment.
        /// </summary>
        [XmlIgnore]
        public bool IsOnlyDestructableOffline { get; set; }

        [XmlIgnore]
        public bool SupportsUnErase { get; set; }

        /// <summary>
        /// The partitions of the disk that are not listed as targets of their own.
        /// </summary>
        [XmlIgnore]
        public int UnlistedPartitionCount { get; set; }

        [XmlIgnore]
        public override string TargetType => "Disk";

        [XmlIgnore]
        public override string DisplayName => string.IsNullOrEmpty(DiskName) ? Path : DiskName;

        /// <summary>
        /// Disks are identified by their number and serial number.
        /// </summary>
        protected override bool EqualsCore(EraseTarget other)
        {
            var otherTarget = (DiskTarget)other;

            return DiskId == otherTarget.DiskId
                   && string.Equals(SerialNumber, otherTarget.SerialNumber, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode() => HashCode.Combine(GetType(), SerialNumber?.ToUpperInvariant(), DiskId);
    }
}
