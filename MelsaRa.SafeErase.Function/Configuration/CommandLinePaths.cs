using System.IO;

namespace MelsaRa.SafeErase.Function.Configuration
{
    /// <summary>
    /// Validation of paths given on the command line: they must be fully qualified, free of quotes, outside the
    /// device namespaces, not volume roots, and must not point at a protected location.
    /// </summary>
    public static class CommandLinePaths
    {
        /// <summary>A path SafeErase will actually operate on: not blank, without quotes, fully qualified, no device
        /// path, and neither a volume root nor a protected location.</summary>
        public static bool IsUsable(string path) => IsUsable(path, false);

        /// <summary>As <see cref="IsUsable(string)"/>; a forced path may be a protected location.</summary>
        public static bool IsUsable(string path, bool force)
            => !string.IsNullOrWhiteSpace(path)
                && path.IndexOf('"') < 0
                && Path.IsPathFullyQualified(path)
                && !IsDevicePath(path)
                && !IsRoot(path)
                && (force || !ProtectedLocations.IsProtected(path));

        /// <summary>A path into a device namespace rather than the file system: "\\.\…" and "\??\…" address raw block devices and
        /// driver objects, and a \\?\ prefix that does not introduce a drive letter ("\\?\GLOBALROOT\Device\…") bypasses the
        /// path parser rather than merely quoting the device. The ordinary \\?\C:\… form names a real volume and is allowed,
        /// as are UNC paths.</summary>
        public static bool IsDevicePath(string path)
        {
            var normalized = path.Replace('/', '\\');
            if (normalized.StartsWith(@"\\.\", StringComparison.Ordinal) || normalized.StartsWith(@"\??\", StringComparison.Ordinal))
            {
                return true;
            }
            if (!normalized.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                return false;
            }
            var rest = normalized[4..];
            return !(rest.Length >= 3 && char.IsAsciiLetter(rest[0]) && rest[1] == ':' && rest[2] == '\\')
                   && !rest.StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether the path is (or collapses to) a volume root, or cannot even be inspected.</summary>
        public static bool IsRoot(string path)
        {
            try
            {
                var full = Path.IsPathFullyQualified(path) ? Path.GetFullPath(path) : path;
                var root = Path.GetPathRoot(full);
                return !string.IsNullOrEmpty(root)
                       && full.TrimEnd('\\', '/').Equals(root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
