using System;

namespace MelsaRa.SafeErase.Function.Utilities.FileSystem
{
    /// <summary>
    /// The live processes behind the holders of the IE web cache (WebCacheLockers).
    /// </summary>
    public interface IWebCacheProcesses
    {
        /// <summary>
        /// The process name, or null when the process is gone or is another one now.
        /// </summary>
        string? GetName(LockingProcess process);

        /// <summary>
        /// Ends the process and waits for it; true when it ended.
        /// </summary>
        bool Kill(LockingProcess process, TimeSpan timeout);
    }
}
