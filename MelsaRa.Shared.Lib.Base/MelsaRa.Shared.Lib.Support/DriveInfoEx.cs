using System.IO;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.Lib.Support
{
    /// <summary>
    /// The volume a path lies on, for local drives, mounted folders and network shares alike
    /// (GetDiskFreeSpaceEx on the nearest existing folder of the path).
    /// </summary>
    public class DriveInfoEx
    {
        public DriveInfoEx(string path)
        {
            string? folder = NearestExistingFolder(path);
            if (folder != null
                && GetDiskFreeSpaceEx(folder, out ulong freeForUser, out ulong total, out _))
            {
                FSProperties = new FileSystemProperties
                {
                    TotalBytes = (long)total,
                    FreeBytes = (long)freeForUser,
                };
            }
        }

        /// <summary>The volume's size figures; null when the path leads to no readable volume.</summary>
        public FileSystemProperties? FSProperties { get; }

        /// <summary>The path itself when it is an existing folder, else its nearest existing parent folder.</summary>
        internal static string? NearestExistingFolder(string? path)
        {
            try
            {
                string? current = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
                while (!string.IsNullOrEmpty(current))
                {
                    if (Directory.Exists(current))
                    {
                        return current;
                    }
                    current = Path.GetDirectoryName(current);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                // not a path: no volume
            }
            return null;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);
    }
}
