using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Utilities.FileSystem
{
    /// <summary>
    /// The image cache of File Explorer (thumbcache_*.db, iconcache_*.db in %LOCALAPPDATA%\Microsoft\Windows\Explorer),
    /// which File Explorer keeps open while it runs.
    /// </summary>
    public static class ExplorerImageCache
    {
        private const string ExplorerProcessName = "explorer";

        public static IEnumerable<string> FilePatterns { get; } = ["thumbcache_*.db", "iconcache_*.db"];

        /// <summary>
        /// Whether the file is a file of the image cache: its name matches a pattern and it lies in the Explorer folder.
        /// </summary>
        public static bool IsCacheFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            var name = Path.GetFileName(path);
            var folder = Path.GetFileName(Path.GetDirectoryName(path) ?? string.Empty);
            return string.Equals(folder, "Explorer", StringComparison.OrdinalIgnoreCase)
                   && FilePatterns.Any(pattern => FileSystemName.MatchesSimpleExpression(pattern, name, true));
        }

        /// <summary>
        /// The cache files among the paths, each once.
        /// </summary>
        public static IEnumerable<string> CacheFilesIn(IEnumerable<string> paths) =>
            paths.Where(IsCacheFile).Distinct(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Whether File Explorer, and nothing else, holds the file (process names as Process.ProcessName gives them).
        /// </summary>
        public static bool IsLockedOnlyByExplorer(IReadOnlyCollection<string> processNames) =>
            processNames is { Count: > 0 }
            && processNames.All(name => string.Equals(Path.GetFileNameWithoutExtension(name.Trim()), ExplorerProcessName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Whether File Explorer, and nothing else, holds the files.
        /// </summary>
        public static bool IsLockedOnlyByExplorer(IReadOnlyList<LockingProcess> processes) =>
            processes is { Count: > 0 } && processes.All(process => process.IsExplorer);

        /// <summary>
        /// The files that File Explorer alone holds open.
        /// </summary>
        public static IReadOnlyList<string> FindFilesLockedOnlyByExplorer(IEnumerable<string> paths, IRestartManager restartManager)
        {
            var locked = new List<string>();
            foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                using var session = restartManager.StartSession();
                session.RegisterFiles([path]);
                if (IsLockedOnlyByExplorer(session.GetLockingProcesses()))
                {
                    locked.Add(path);
                }
            }

            return locked;
        }
    }
}
