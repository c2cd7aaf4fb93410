using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Configuration
{
    /// <summary>
    /// The areas one run covered. RecordsRun uses IsEmpty to decide whether anything is stamped.
    /// </summary>
    public sealed record CleanupAreas(
        bool BrowserData,
        bool WindowsData,
        bool RecycleBin,
        IReadOnlyList<string> FreeSpaceDrives)
    {
        public static CleanupAreas None { get; } = new(false, false, false, Array.Empty<string>());

        public bool IsEmpty => !BrowserData && !WindowsData && !RecycleBin && FreeSpaceDrives.Count == 0;

        public static CleanupAreas Of(IEnumerable<Tasks.BaseTask> tasks)
        {
            var browserData = false;
            var windowsData = false;
            var recycleBin = false;
            var freeSpaceDrives = new List<string>();
            foreach (var task in tasks)
            {
                switch (task)
                {
                    case Tasks.DeleteRecyclerTask:
                        recycleBin = true;
                        break;
                    case Tasks.DeleteInternetFilesTask:
                        browserData = true;
                        break;
                    case Tasks.DeleteWindowsAndAppFilesTask:
                        windowsData = true;
                        break;
                    case Tasks.FreeSpaceWipingTask freeSpace:
                        // A null target collection counts as no drives.
                        foreach (var target in freeSpace.UserSelectedEraseTargets ?? new System.Collections.ObjectModel.Collection<Browser.Configuration.EraseTargets.EraseTarget>())
                        {
                            var volume = DriveName(target);
                            // Targets without a drive name are skipped, and drive names are
                            // compared ignoring case, so "c:" and "C:" give one entry, keeping the
                            // first spelling.
                            if (volume.Length > 0 && !freeSpaceDrives.Contains(volume, StringComparer.OrdinalIgnoreCase))
                            {
                                freeSpaceDrives.Add(volume);
                            }
                        }
                        break;
                    default:
                        // Tasks that are not area roots count through their direct parent, so a
                        // child of the browser or Windows task marks that area. Only the immediate
                        // Parent is checked, not further ancestors.
                        browserData |= task.Parent is Tasks.DeleteInternetFilesTask;
                        windowsData |= task.Parent is Tasks.DeleteWindowsAndAppFilesTask;
                        break;
                }
            }
            return new CleanupAreas(browserData, windowsData, recycleBin, freeSpaceDrives);
        }

        /// <summary>The areas the given tasks clean up; when the run is for another user, the tasks that
        /// belong to a single user's profile are left out.</summary>
        public static CleanupAreas Of(IEnumerable<Tasks.BaseTask> tasks, bool otherUser)
        {
            var scheduled = otherUser ? tasks.Where(task => !SessionUser.IsPerUserTask(task)) : tasks;
            return Of(scheduled);
        }

        /// <summary>The drive an erase target wipes free space on: a partition's volume letter, otherwise
        /// the target's display name, or an empty string where the target has neither.</summary>
        public static string DriveName(Browser.Configuration.EraseTargets.EraseTarget target)
            => (target is Browser.Configuration.EraseTargets.PartitionTarget { VolumeLetter: { Length: > 0 } volume }
                ? volume
                : target.DisplayName) ?? string.Empty;
    }

    /// <summary>
    /// When the clean-ups selected for automatic execution were last completed, per area.
    /// </summary>
    public sealed class CleanupHistory
    {
        public const string FileName = "CleanupHistory.json";

        public DateTime? BrowserData { get; set; }
        public DateTime? WindowsData { get; set; }
        public DateTime? RecycleBin { get; set; }
        /// <summary>Free space wiping is done per drive, and the last run is kept per drive.</summary>
        public Dictionary<string, DateTime> FreeSpace { get; set; } = new();

        /// <summary>
        /// Max throws on an empty sequence, hence the explicit null when no drive has been wiped.
        /// </summary>
        [JsonIgnore] public DateTime? FreeSpaceLatest => FreeSpace.Count == 0 ? null : FreeSpace.Values.Max();
        /// <summary>
        /// Max over nullable values skips nulls and gives null only when no area has ever
        /// completed.
        /// </summary>
        [JsonIgnore] public DateTime? Latest => new DateTime?[] { BrowserData, WindowsData, RecycleBin, FreeSpaceLatest }.Max();

        public void Record(CleanupAreas areas, DateTime time)
        {
            ArgumentNullException.ThrowIfNull(areas);
            // Areas not part of this run keep their previous completion time.
            if (areas.BrowserData) BrowserData = time;
            if (areas.WindowsData) WindowsData = time;
            if (areas.RecycleBin) RecycleBin = time;
            foreach (var drive in areas.FreeSpaceDrives)
            {
                // Only drives wiped in this run are overwritten. Other drives keep their earlier
                // times.
                FreeSpace[drive] = time;
            }
        }

        /// <summary>Whether a run of this kind leaves a completion behind: "analyse without erasing" and a
        /// cancelled run are not, neither is a job whose clean-ups were all filtered out before it ran.</summary>
        public static bool RecordsRun(bool onlyAnalyze, bool cancelled, CleanupAreas areas)
        {
            ArgumentNullException.ThrowIfNull(areas);
            return !onlyAnalyze && !cancelled && !areas.IsEmpty;
        }

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        public static string DefaultPath => Path.Combine(SharedConfig.LocalApplicationData, FileName);

        public static CleanupHistory Load(string? path = null)
        {
            path ??= DefaultPath;
            try
            {
                if (File.Exists(path))
                {
                    // A file holding the JSON literal null also yields an empty history. A broken
                    // file is logged and treated as empty, so every area becomes due again.
                    return JsonSerializer.Deserialize<CleanupHistory>(File.ReadAllText(path), JsonOptions) ?? new CleanupHistory();
                }
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
            }
            return new CleanupHistory();
        }

        public void Save(string? path = null)
        {
            path ??= DefaultPath;
            try
            {
                var directory = Path.GetDirectoryName(path);
                // A bare file name has no directory part, so nothing is created and the file goes
                // in the current directory.
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Write failures are only logged, and the caller cannot tell that the history was
                // not saved.
                File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
            }
        }

        /// <summary>Whether a run configured for every <paramref name="intervalDays"/> days is due at
        /// <paramref name="now"/> after its last completed run; an interval of 0 or less is never due.</summary>
        public static bool IsDue(DateTime? last, int intervalDays, DateTime now)
            => intervalDays > 0 && (last is null || DaysSince(last.Value, now) >= intervalDays);

        /// <summary>Whole days between two times; a date in the future counts as today.</summary>
        public static int DaysSince(DateTime time, DateTime now)
            => Math.Max(0, (now.Date - time.Date).Days);
    }
}
