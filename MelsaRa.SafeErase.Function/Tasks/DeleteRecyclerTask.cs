/*
 * Builds the single recycle bin task as a child of DeleteWindowsAndAppFilesTask and registers it
 * in AllTasks. The task is flagged as not available in BlueCon, and UpdateEnabledState disables it
 * whenever SharedConfig.IsBlueCon is set.
 */
using System;
using System.ComponentModel;
using System.Security.Principal;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;
using System.Runtime.Versioning;

namespace MelsaRa.SafeErase.Function.Tasks
{
    [Serializable]
    public class DeleteRecyclerTask : BaseTask
    {
        #region Fields

        public static readonly Guid TaskGuid = new Guid("{6722EFC0-C4E8-431d-849C-B129B3C96DBC}");

        private static DeleteRecyclerTask _instance;

        #endregion

        #region Properties

        public static DeleteRecyclerTask Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }
                // Resolving the parent can build it. Building the parent calls
                // DeleteRecyclerTask.Instance to collect its children, and that nested call
                // creates and registers this task.
                var deleteWindowsAndAppFilesTask = DeleteWindowsAndAppFilesTask.Instance; // Ensure parent is instantiated before accessing
                // After that nested call, _instance is already set. Returning it here avoids
                // building a second object and calling AllTasks.Add a second time for the same
                // TaskGuid.
                if (_instance != null)
                {
                    return _instance;
                }
                _instance = new DeleteRecyclerTask
                {
                    Id = TaskGuid,
                    Name = Strings.DeleteRecyclerTaskName,
                    NameForAnalyser = Strings.DeleteRecyclerTaskNameForAnalyser,
                    Description = Strings.DeleteRecyclerTaskDescription,
                    IsNotAvailibleInBlueCon = true,
                    Parent = deleteWindowsAndAppFilesTask
                };
                AllTasks.Add(TaskGuid, _instance);
                return _instance;
            }
        }

        #endregion Methods

        public override void UpdateEnabledState()
        {
            // Sets Enabled on the shared instance rather than on this, so calling it on any object
            // updates the singleton.
            Instance.Enabled = !SharedConfig.IsBlueCon;
        }
    }
}
