/*
 * Builds the parent task that groups the Windows and application cleanup tasks and collects up to
 * eight child tasks in a fixed order. The Instance getter and Create do the same work. Each
 * creates the object, sets its enabled state, asks each child type for its instance and adds every
 * non-null one to ChildTasks, then registers the parent in AllTasks. The object is stored in
 * _instance before any child is requested. This matters because the child builders shown here set
 * Parent by reading DeleteWindowsAndAppFilesTask.Instance, so they receive this partly built
 * object. inProgress stops a nested call during the build from starting a second one.
 */
using System;
using System.ComponentModel;
using System.Runtime.Versioning;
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
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Tasks
{
    [Serializable]
    public class DeleteWindowsAndAppFilesTask : BaseTask
    {
        #region Fields

        public static readonly Guid TaskGuid = new Guid("{874DE696-A5EE-45bd-8538-70C9D2DA3520}");

        private static DeleteWindowsAndAppFilesTask _instance;

        /// <summary>
        /// True from the start of a build to its end. While it is set, the getter and Create hand
        /// back _instance as it currently stands.
        /// </summary>
        private static bool inProgress;

        #endregion Fields

        #region Properties

        public static DeleteWindowsAndAppFilesTask Instance
        {
            get
            {
                // Once _instance is assigned, re-entrant calls from the child builders get the
                // unfinished parent here rather than a new object.
                if (_instance != null || inProgress)
                    return _instance;

                inProgress = true;
                _instance = new DeleteWindowsAndAppFilesTask
                {
                    Name = Strings.DeleteWindowsAndAppFilesTaskName,
                    NameForAnalyser = string.Empty,
                    Description = Strings.DeleteWindowsAndAppFilesTaskDescription,
                    Id = TaskGuid,
                    IsNotAvailibleInBlueCon = true
                };
                // Instance already returns _instance at this point, so UpdateEnabledState sets
                // Enabled on this object: false in BlueCon, true otherwise.
                _instance.UpdateEnabledState();
                // Each child getter is called twice, and the second call returns the object cached
                // by the first. A null result, for example from a child whose own build is still
                // running, leaves that child out of ChildTasks.
                if (DeleteTempWindowsFilesTask.Instance != null)
                {
                    _instance.ChildTasks.Add(DeleteTempWindowsFilesTask.Instance);
                }

                if (DeleteLastOpenedFilesTask.Instance != null)
                {
                    _instance.ChildTasks.Add(DeleteLastOpenedFilesTask.Instance);
                }


                if (DeletePicturePreviewCacheTask.Instance != null)
                {
                    _instance.ChildTasks.Add(DeletePicturePreviewCacheTask.Instance);
                }

                if (DeleteRecyclerTask.Instance != null)
                {
                    _instance.ChildTasks.Add(DeleteRecyclerTask.Instance);
                }

                if (DeleteAdobeFlashTask.Instance != null)
                {
                    _instance.ChildTasks.Add(DeleteAdobeFlashTask.Instance);
                }

                if (DeleteDumpsTask.Instance != null)
                {
                    _instance.ChildTasks.Add(DeleteDumpsTask.Instance);
                }

                if (DeleteCheckDiskFilesTask.Instance != null)
                {
                    _instance.ChildTasks.Add(DeleteCheckDiskFilesTask.Instance);
                }

                if (DeleteFTPAccountsTask.Instance != null)
                {
                    _instance.ChildTasks.Add(DeleteFTPAccountsTask.Instance);
                }

                // Children built above have already registered themselves in their own getters, so
                // the parent is added to AllTasks after them.
                AllTasks.Add(TaskGuid, _instance);
                inProgress = false;

                return _instance;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Hides the base Create and repeats the getter's steps, for callers that only need the
        /// task tree to exist. It returns early if the task already exists or is being built.
        /// </summary>
        public static new void Create()
        {
            if (_instance != null || inProgress) return;
            inProgress = true;
            _instance = new DeleteWindowsAndAppFilesTask
            {
                Name = Strings.DeleteWindowsAndAppFilesTaskName,
                NameForAnalyser = string.Empty,
                Description = Strings.DeleteWindowsAndAppFilesTaskDescription,
                Id = TaskGuid,
                IsNotAvailibleInBlueCon = true
            };
            _instance.UpdateEnabledState();
            if (DeleteTempWindowsFilesTask.Instance != null) _instance.ChildTasks.Add(DeleteTempWindowsFilesTask.Instance);
            if (DeleteLastOpenedFilesTask.Instance != null) _instance.ChildTasks.Add(DeleteLastOpenedFilesTask.Instance);
            if (DeletePicturePreviewCacheTask.Instance != null) _instance.ChildTasks.Add(DeletePicturePreviewCacheTask.Instance);
            if (DeleteRecyclerTask.Instance != null) _instance.ChildTasks.Add(DeleteRecyclerTask.Instance);
            if (DeleteAdobeFlashTask.Instance != null) _instance.ChildTasks.Add(DeleteAdobeFlashTask.Instance);
            if (DeleteDumpsTask.Instance != null) _instance.ChildTasks.Add(DeleteDumpsTask.Instance);
            if (DeleteCheckDiskFilesTask.Instance != null) _instance.ChildTasks.Add(DeleteCheckDiskFilesTask.Instance);
            if (DeleteFTPAccountsTask.Instance != null) _instance.ChildTasks.Add(DeleteFTPAccountsTask.Instance);
            AllTasks.Add(TaskGuid, _instance);
            inProgress = false;
        }

        #endregion Methods

        public override void UpdateEnabledState()
        {
            if (Instance != null)
            {
                Instance.Enabled = !SharedConfig.IsBlueCon;
            }
        }
    }
}
