using System;
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets
{
    /// <summary>
    /// Erase target for partitions and volumes.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
    public class PartitionTarget : EraseTarget
    {
        /// <summary>
        /// Free space available on the partition in bytes.
        /// </summary>
        [XmlElement("Freespace")]
        public long Freespace { get; set; }

        /// <summary>
        /// Volume name (label).
        /// </summary>
        [XmlElement("VolumeName")]
        public string? VolumeName { get; set; }

        /// <summary>
        /// Device name or path.
        /// </summary>
        [XmlElement("DeviceName")]
        public string? DeviceName { get; set; }

        /// <summary>
        /// Volume letter (e.g., "C:").
        /// </summary>
        [XmlElement("VolumeLetter")]
        public string? VolumeLetter { get; set; }

        /// <summary>
        /// Starting cluster on the disk.
        /// </summary>
        [XmlElement("StartCluster")]
        public long StartCluster { get; set; }

        /// <summary>
        /// Physical drive number the partition resides on.
        /// </summary>
        [XmlElement("DriveNumber")]
        public int DriveNumber { get; set; }

        /// <summary>
        /// Region number within the drive.
        /// </summary>
        [XmlElement("RegionNumber")]
        public int RegionNumber { get; set; }

        /// <summary>
        /// Region identifier.
        /// </summary>
        [XmlElement("RegionId")]
        public int RegionId { get; set; }

        /// <summary>
        /// Filesystem type (NTFS, FAT32, etc.).
        /// </summary>
        [XmlElement("FileSystem")]
        public string? FileSystem { get; set; }

        /// <summary>
        /// Indicates whether this is the system drive.
        /// </summary>
        [XmlElement("IsSystemDrive")]
        public bool IsSystemDrive { get; set; }

        /// <summary>
        /// Indicates whether the partition is currently active.
        /// </summary>
        [XmlElement("IsActive")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Indicates whether this is a pagefile drive.
        /// </summary>
        [XmlElement("IsPageFileDrive")]
        public bool IsPageFileDrive { get; set; }

        /// <summary>
        /// Disk serial number.
        /// </summary>
        [XmlElement("SerialNumber")]
        public string? SerialNumber { get; set; }

        /// <summary>
        /// Disk ID number.
        /// </summary>
        [XmlElement("DiskId")]
        public int DiskId { get; set; }

        /// <summary>
        /// Indicates whether partition supports unerase.
        /// </summary>
        [XmlElement("SupportsUnErase")]
        public bool SupportsUnErase { get; set; }

        /// <summary>
        /// Indicates whether this partition can only be safely destructed when offline.
        /// </summary>
        [XmlElement("IsOnlyDestructableOffline")]
        public bool IsOnlyDestructableOffline { get; set; }

        /// <summary>
        /// Detected operating system on this partition.
        /// </summary>
        [XmlIgnore]
        public DetectedOperatingSystem DetectedOperatingSystem { get; set; }

        /// <summary>
        /// Disk name from storage API.
        /// </summary>
        [XmlElement("DiskName")]
        public string? DiskName { get; set; }

        /// <summary>
        /// Disk type from storage API.
        /// </summary>
        [XmlElement("DiskType")]
        public XmlDiskType DiskType { get; set; }

        /// <summary>
        /// Bus type of the disk from storage API.
        /// </summary>
        [XmlElement("BusType")]
        public XmlBusType BusType { get; set; }

        /// <summary>
        /// Connection type of the disk (SATA, USB, etc.).
        /// </summary>
        [XmlIgnore]
        public DiskConnection Connection { get; set; }

        /// <summary>
        /// Device-level metadata for this partition's logical device (model, serial, size).
        /// </summary>
        [XmlIgnore]
        public StorageDeviceInfo Device { get; set; }

        /// <summary>
        /// Gets the target type.
        /// </summary>
        [XmlIgnore]
        public override string TargetType => "Partition";

        /// <summary>
        /// Gets the display name showing volume label and letter.
        /// </summary>
        [XmlIgnore]
        public override string DisplayName
        {
            get
            {
                // Example: VolumeName "Data", VolumeLetter "D:" gives "Data (D:)". A letter alone
                // gives "D:".
                if (!string.IsNullOrEmpty(VolumeName) && !string.IsNullOrEmpty(VolumeLetter))
                {
                    return $"{VolumeName} ({VolumeLetter})";
                }
                if (string.IsNullOrEmpty(VolumeLetter))
                {
                    // With no letter, the label is shown, else Path. Path comes from the base and
                    // may itself be empty.
                    return string.IsNullOrEmpty(VolumeName) ? Path : VolumeName!;
                }
                return VolumeLetter;
            }
        }

        /// <summary>
        /// Gets whether the partition still exists.
        /// </summary>
        [XmlIgnore]
        public override bool Exists => true; // assume exists if discovered

        /// <summary>
        /// Parameterless constructor for XML serialization.
        /// </summary>
        public PartitionTarget() { }

        /// <summary>
        /// Initializes a new partition target.
        /// </summary>
        /// <param name="volumeLetter">Volume letter (e.g., "C:").</param>
        /// <param name="driveNumber">Physical drive number.</param>
        /// <param name="regionNumber">Region number.</param>
        public PartitionTarget(string volumeLetter, int driveNumber, int regionNumber)
        {
            VolumeLetter = volumeLetter;
            DriveNumber = driveNumber;
            RegionNumber = regionNumber;
            // Path mirrors the letter so that base-class logic keyed on Path sees the volume
            // letter.
            Path = volumeLetter; // Use volume letter as the path
        }

        /// <summary>
        /// Partitions are identified by their physical extent and disk, not by
        /// file-system metadata such as <see cref="VolumeName"/> or <see cref="FileSystem"/>.
        /// </summary>
        protected override bool EqualsCore(EraseTarget other)
        {
            // Direct cast: an argument that is not a PartitionTarget throws InvalidCastException.
            var otherTarget = (PartitionTarget)other;

            // When this target has no serial, the disk is matched by DiskId and StartCluster
            // alone, whatever serial the other side has.
            bool diskMatches = true;
            if (SerialNumber is object)
            {
                // Serials compare ignoring case, so "abc" equals "ABC".
                diskMatches = string.Equals(SerialNumber, otherTarget.SerialNumber, StringComparison.OrdinalIgnoreCase);
            }

            // Label, file system, DriveNumber and RegionNumber never affect equality, so a
            // relabelled or reformatted partition stays the same target.
            return diskMatches && StartCluster == otherTarget.StartCluster && DiskId == otherTarget.DiskId;
        }

        /// <summary>
        /// Upper-casing the serial keeps the hash in step with the OrdinalIgnoreCase comparison.
        /// GetType separates targets of different types that have equal values.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(GetType(), SerialNumber?.ToUpperInvariant(), StartCluster, DiskId);
    }
}
