/*
 * Provides pure helpers for disk selection: deriving a disk's checkbox state from its partitions,
 * reducing selected rows to erase targets, and building confirmation texts.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Tasks
{
    /// <summary>
    /// One selectable row. ParentDiskSelected marks a partition whose disk is also selected.
    /// </summary>
    public readonly record struct DiskSelectionRow(
        EraseTarget Target,
        bool IsDisk,
        bool? Selected,
        bool ParentDiskSelected = false);

    public static class DiskEraseSelection
    {
        /// <summary>
        /// Example: an unchecked disk with partitions [false, true, null] gives null, the mixed
        /// state. With no true partition, or no partitions at all, the result is false.
        /// </summary>
        public static bool? GetDiskState(bool diskSelected, IEnumerable<bool?> partitionStates)
        {
            if (diskSelected)
            {
                return true;
            }

            return partitionStates.Any(state => state == true) ? null : false;
        }

        public static List<EraseTarget> GetTargets(IEnumerable<DiskSelectionRow> rows)
        {
            List<EraseTarget> targets = [];
            // Rows whose Selected is null or false are skipped.
            foreach (DiskSelectionRow row in rows.Where(static row => row.Selected == true))
            {
                // A selected partition under a selected disk is dropped because the disk target
                // already covers it. Disk rows always pass.
                if (row.IsDisk || !row.ParentDiskSelected)
                {
                    targets.Add(row.Target);
                }
            }

            return targets;
        }

        public static string GetConfirmationName(EraseTarget target)
        {
            return target is DiskTarget disk
                ? string.Format(Resources.Properties.Strings.Drives_ConfirmDiskName, disk.DisplayName, disk.DiskId, Helper.GetReadableFileSize(disk.Size))
                : target.DisplayName;
        }

        public static List<string> GetUnlistedPartitionWarnings(IEnumerable<EraseTarget> targets)
        {
            // Produces one warning per disk that has unlisted partitions. Non-disk targets are
            // ignored, and an empty list means there is nothing to warn about.
            return targets.OfType<DiskTarget>()
                .Where(static disk => disk.UnlistedPartitionCount > 0)
                .Select(static disk => string.Format(Resources.Properties.Strings.Drives_ConfirmUnlistedPartitions, disk.DiskId, disk.UnlistedPartitionCount))
                .ToList();
        }
    }
}
