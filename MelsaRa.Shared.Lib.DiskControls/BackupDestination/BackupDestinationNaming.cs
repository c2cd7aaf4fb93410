using System.IO;
using MelsaRa.Shared.Lib.UI;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    /// <summary>
    /// Shared name/label logic for backup destinations.
    /// </summary>
    public static class BackupDestinationNaming
    {
        /// <summary>
        /// Human-friendly name for a local-folder destination: "&lt;folder&gt; (&lt;drive&gt;)"
        /// — <c>F:\Archive</c> shows as <c>Archive (F:)</c> — falling back to the
        /// DriveInfo volume label, then the raw path.
        /// </summary>
        public static string ForLocalFolder(string path)
        {
            var p = path ?? string.Empty;
            try
            {
                var trimmed = p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var root = Path.GetPathRoot(p);
                var driveLetter = string.IsNullOrEmpty(root) ? string.Empty : root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var folder = Path.GetFileName(trimmed);
                if (!string.IsNullOrEmpty(folder))
                {
                    return string.IsNullOrEmpty(driveLetter) ? folder : $"{folder} ({driveLetter})";
                }
                // The path IS a root/drive — show its volume label if it has one.
                if (!string.IsNullOrEmpty(root))
                {
                    var drive = new DriveInfo(root);
                    if (drive.IsReady && !string.IsNullOrEmpty(drive.VolumeLabel))
                    {
                        return $"{drive.VolumeLabel} ({driveLetter})";
                    }
                }
            }
            catch { /* fall through */ }
            return p;
        }
    }
}
