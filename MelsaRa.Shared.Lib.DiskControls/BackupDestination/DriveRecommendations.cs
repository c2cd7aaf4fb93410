using MelsaRa.Shared.Lib.DiskControls.Properties;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>Turns a drive candidate into the recommendation that drives destination ordering and tag display.</summary>
internal static class DriveRecommendations
{
    /// <summary>Removable drives land as suitable rather than recommended, so the user steers to an internal drive or a share unless they deliberately reach for a portable disk.</summary>
    public static DriveRecommendation Evaluate(DestinationDriveKind kind, long freeSpace, bool holdsBackupSource, long proposedBackupSize)
    {
        // The space check runs first, so a source volume without room shows NotEnoughSpace. A size
        // of zero or less skips the check entirely.
        if (proposedBackupSize > 0 && freeSpace < proposedBackupSize)
            return DriveRecommendation.NotEnoughSpace;

        if (holdsBackupSource)
            return DriveRecommendation.SameAsSource;

        // Only non-removable drives that pass both checks count as Recommended.
        return kind != DestinationDriveKind.Removable
            ? DriveRecommendation.Recommended
            : DriveRecommendation.Suitable;
    }

    public static void ApplyTag(BackupDestinationItemViewModel item, DriveRecommendation recommendation)
    {
        (string Text, PillTone Tone) tag = recommendation switch
        {
            DriveRecommendation.Recommended => (Resources.BackupDestinations_Drive_Tag_Recommended, PillTone.Success),
            DriveRecommendation.SameAsSource => (Resources.BackupDestinations_Drive_Tag_SameAsSource, PillTone.Info),
            DriveRecommendation.NotEnoughSpace => (Resources.BackupDestinations_Drive_Tag_NotEnoughSpace, PillTone.Warning),
            _ => (string.Empty, PillTone.Neutral),
        };

        item.TagText = tag.Text;
        item.TagTone = tag.Tone;
    }
}
