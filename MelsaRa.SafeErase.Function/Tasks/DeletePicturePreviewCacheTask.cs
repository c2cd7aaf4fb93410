/*
 * Builds the single task that erases the Windows Explorer image cache files under the user's local
 * application data folder. The Instance getter creates the task once and sets
 * DeleteWindowsAndAppFilesTask as its parent. It then runs AddPredefinedObject for each pattern in
 * ExplorerImageCache.FilePatterns, which adds every matching file as a predefined erase target
 * together with its current size. The finished task is cached in _instance and registered in
 * AllTasks under TaskGuid.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Principal;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Services;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;
using System.Runtime.Versioning;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Tasks
{
    [Serializable]
    public class DeletePicturePreviewCacheTask : BaseTask
    {
        #region Fields

        public static readonly Guid TaskGuid = new Guid("{43CBED62-5958-427e-B0DA-3E731C248238}");

        private static DeletePicturePreviewCacheTask _instance;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Adds files matching fileFilter to the cached task. It writes through _instance, so it
        /// must run after _instance has been assigned; otherwise the null-conditional call drops
        /// every target without a message.
        /// </summary>
        private static void AddPredefinedObject(string fileFilter)
        {
			try
			{
                // C:\Users\USERNAME\AppData\Local\Microsoft\Windows\Explorer
                var explorerDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // An empty folder path means the special folder could not be resolved, so there is
                // nothing to search.
                if (string.IsNullOrEmpty(explorerDir))
                    return;

                var dir = Path.Combine(explorerDir, @"Microsoft\Windows\Explorer");
                // A missing directory, or a failure while the lazy enumeration advances, lands in
                // the outer catch and ends the search for this filter only.
                foreach (string filePath in Directory.EnumerateFiles(dir, fileFilter))
                {
                    // Each file has its own try, so a file that vanishes or can't be read between
                    // enumeration and FileInfo is logged and skipped, and the remaining files are
                    // still added.
                    try
                    {
                        // The length is read here, so the target records the size at task
                        // creation, not at erase time.
                        long fileLength = new FileInfo(filePath).Length;
                        _instance?.PredefinedEraseTargets?.Add(
                            new MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets.FileTarget(filePath, fileLength));
                    }
                    catch (Exception ex)
                    {
                        Logging.Internals.Log?.Error(ex, $"Failed to add picture preview cache file: {filePath}");
                    }
                }
			}
			catch (Exception ex)
			{
                Logging.Internals.Log?.Error(ex, $"Failed to enumerate picture preview cache files with filter: {fileFilter}");
			}
        }

        #endregion Methods

        #region Properties

        public static DeletePicturePreviewCacheTask Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }
                _instance = new DeletePicturePreviewCacheTask
                {
                    Id = TaskGuid,
                    Name = Strings.DeletePicturePreviewCacheTaskName,
                    NameForAnalyser = Strings.DeletePicturePreviewCacheTaskNameForAnalyser,
                    Description = Strings.DeletePicturePreviewCacheTaskDescription,
                    Parent = DeleteWindowsAndAppFilesTask.Instance
                };

                // Each pattern is searched separately, so a file matching two patterns is found
                // once per pattern.
                foreach (string pattern in ExplorerImageCache.FilePatterns)
                {
                    AddPredefinedObject(pattern);
                }

                // Registration comes after the targets are filled, so the task reached through
                // AllTasks already holds them.
                AllTasks.Add(TaskGuid, _instance);

                return _instance;
            }
        }

        #endregion
    }
}
