using System;
using System.IO;

namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// The free space an erase of the free space leaves on a volume: on the volume of the running Windows a
    /// reserve of 64 MB, so that Windows keeps running while the volume is filled.
    /// </summary>
    public static class FreeSpaceReserve
    {
        public const long SystemVolumeBytes = 64L * 1024 * 1024;

        /// <summary>The bytes kept free on the volume with the given letter ("C", "C:" or "C:\"); 0 when none are.</summary>
        public static long BytesFor(string volumeLetter)
        {
            if (string.IsNullOrEmpty(volumeLetter))
                return 0;

            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);

            return !string.IsNullOrEmpty(systemRoot) && char.ToUpperInvariant(systemRoot[0]) == char.ToUpperInvariant(volumeLetter[0])
                ? SystemVolumeBytes
                : 0;
        }
    }
}
