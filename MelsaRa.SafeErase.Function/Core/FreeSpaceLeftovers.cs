using System;
using System.IO;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// Removes the fill an interrupted free space erasure left behind: the folders named with
    /// <see cref="FreeSpaceWiper.FillFolderPrefix"/> in the root of the local volumes.
    /// </summary>
    public static class FreeSpaceLeftovers
    {
        /// <summary>Deletes the fill folders on the local volumes; the number of fill files deleted.</summary>
        public static int RemoveFromLocalVolumes()
        {
            var removed = 0;

            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable) || !drive.IsReady)
                    continue;

                try
                {
                    foreach (var fillFolder in Directory.EnumerateDirectories(drive.RootDirectory.FullName, FreeSpaceWiper.FillFolderPrefix + "*"))
                    {
                        var count = FreeSpaceWiper.RemoveFill(fillFolder);
                        Internals.Log?.Info($"Free space: {count} fill file(s) of an interrupted erasure removed from {fillFolder}");
                        removed += count;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Internals.Log?.Warning($"Free space: {drive.Name} not checked for the fill of an interrupted erasure: {ex.Message}");
                }
            }

            return removed;
        }
    }
}
