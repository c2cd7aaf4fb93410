using System.IO;

namespace MelsaRa.Shared.Lib.Support
{
    /// <summary>
    /// Checks a target path typed or chosen by the user before anything is written there:
    /// a backup file path (<see cref="CheckPath"/>) or a restore/retrieve folder (<see cref="CheckFolder"/>).
    /// </summary>
    public static class PathValidator
    {
        /// <summary>Longest full path Windows APIs accept without the long-path prefix (MAX_PATH less the terminator).</summary>
        private const int MaxPathLength = 259;

        /// <summary>Longest name of one file or folder (NTFS, FAT32 long names).</summary>
        private const int MaxNameLength = 255;

        /// <summary>Characters Windows does not allow in a file or folder name.</summary>
        private static readonly char[] InvalidNameChars = "\"<>|:*?\\/".ToCharArray()
            .Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();

        /// <summary>Device names Windows reserves in every folder (with or without an extension).</summary>
        private static readonly HashSet<string> ReservedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CON", "PRN", "AUX", "NUL",
            "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
            "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9",
        };

        /// <summary>
        /// Checks a full file path (a backup file): the folder it goes into may be missing
        /// (<see cref="PathCheckResult.WillBeCreated"/>); the required space must fit on its volume.
        /// </summary>
        public static PathCheckResult CheckPath(string path, ulong? requiredSpace)
        {
            var names = CheckNames(path, out var result);
            if (names == null)
            {
                return result;
            }
            if (names.Count == 0 || path.EndsWith("\\", StringComparison.Ordinal) || path.EndsWith("/", StringComparison.Ordinal))
            {
                return PathCheckResult.FileNameInvalid; // a folder, no file name
            }

            string folder = Path.GetDirectoryName(path) ?? path;
            return CheckTarget(path, folder, requiredSpace);
        }

        /// <summary>
        /// Checks a folder (a restore/retrieve target): it may be missing
        /// (<see cref="PathCheckResult.WillBeCreated"/>); the required space must fit on its volume.
        /// </summary>
        public static PathCheckResult CheckFolder(string path, ulong? requiredSpace)
        {
            if (CheckNames(path, out var result) == null)
            {
                return result;
            }
            return CheckTarget(path, path, requiredSpace);
        }

        private static PathCheckResult CheckTarget(string path, string folder, ulong? requiredSpace)
        {
            if (requiredSpace.HasValue)
            {
                var free = new DriveInfoEx(path).FSProperties?.FreeBytes;
                if (free.HasValue && (ulong)Math.Max(0L, free.Value) < requiredSpace.Value)
                {
                    return PathCheckResult.FileTooLarge;
                }
            }

            return Directory.Exists(folder) ? PathCheckResult.OK : PathCheckResult.WillBeCreated;
        }

        /// <summary>
        /// The names of the path below its root when the path is absolute and every name is allowed;
        /// otherwise null, with the reason in <paramref name="result"/>.
        /// </summary>
        private static List<string>? CheckNames(string path, out PathCheckResult result)
        {
            result = PathCheckResult.FileNameInvalid;
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            string root;
            try
            {
                if (!Path.IsPathFullyQualified(path))
                {
                    return null;
                }
                root = Path.GetPathRoot(path) ?? string.Empty;
            }
            catch (ArgumentException)
            {
                result = PathCheckResult.FileNameInvalidChars;
                return null;
            }

            var names = path.Substring(root.Length)
                .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            foreach (var name in names)
            {
                if (name.IndexOfAny(InvalidNameChars) >= 0)
                {
                    result = PathCheckResult.FileNameInvalidChars;
                    return null;
                }
            }

            if (path.Length > MaxPathLength || names.Any(n => n.Length > MaxNameLength))
            {
                result = PathCheckResult.NameTooLong;
                return null;
            }

            foreach (var name in names)
            {
                string stem = name.Split('.')[0].TrimEnd(' ');
                if (ReservedNames.Contains(stem) || name.Trim().Trim('.').Length == 0)
                {
                    return null; // a device name, or a name of dots/blanks only
                }
            }

            return names;
        }
    }
}
