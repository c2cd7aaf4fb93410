using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// Whether a finished erase ends with the blank disk re-initialised and formatted, and what it is formatted with.
    ///
    /// Drives that are meant to carry a log file are prepared for removable media — exFAT — while a drive
    /// that cannot hold one is handed back NTFS. The partition style for removable media is MBR while the disk
    /// fits into 2 TB, GPT beyond that, where MBR cannot address the space.
    /// </summary>
    public static class DiskFormatPolicy
    {
        public const string FileSystemNtfs = "NTFS";
        public const string FileSystemExFat = "exFAT";

        /// <summary>The largest disk MBR addresses. Above this the partition table cannot describe the whole disk.</summary>
        public const long MbrMaxDiskSize = 2L * 1024 * 1024 * 1024 * 1024;

        /// <summary>
        /// Whether the finished disk is formatted at all. Never on an analysis, never inside the recovery environment, never on the boot or system disk,
        /// and only once the erase has completed.
        /// </summary>
        public static bool ShouldFormat(bool requested, bool analyzeOnly, bool isRecoveryEnvironment, bool isBootOrSystemDisk, bool eraseCompleted)
        {
            // All five conditions must hold. An unfinished erase is never formatted, even when the
            // format was requested.
            return requested && !analyzeOnly && !isRecoveryEnvironment && !isBootOrSystemDisk && eraseCompleted;
        }

        /// <summary>The plan for a disk: exFAT on MBR or GPT for removable media, NTFS on GPT for anything else.</summary>
        public static DiskFormatPlan Plan(DiskConnection connection, long diskSize)
        {
            // A disk that is not portable always gets GPT with NTFS, whatever its size.
            if (!IsPortable(connection))
            {
                return new DiskFormatPlan(DiskPartitionStyle.Gpt, FileSystemNtfs);
            }

            // A disk of exactly 2 TB (2,199,023,255,552 bytes) still gets MBR. One byte more gets
            // GPT.
            return new DiskFormatPlan(diskSize <= MbrMaxDiskSize ? DiskPartitionStyle.Mbr : DiskPartitionStyle.Gpt, FileSystemExFat);
        }

        /// <summary>Removable media — the connections a log file is meant to be carried on.</summary>
        public static bool IsPortable(DiskConnection connection)
        {
            // Portable means exactly what CanHoldLogs accepts, so changing that classification
            // also changes the format choice.
            return DiskClassification.CanHoldLogs(connection);
        }
    }
}
