/*
 * Holds the single task that securely erases saved reports, plus a helper that erases a report
 * list with a chosen method. Create and the Instance getter build identical objects with no parent
 * and register them in AllTasks under TaskGuid. Both share the inProgress flag, and Create does
 * nothing once the task exists, so either one may be called first.
 */
using System;
using System.ComponentModel;
using System.Security.Principal;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;
using System.Runtime.Versioning;

namespace MelsaRa.SafeErase.Function.Tasks
{
    [Serializable]
    public class DeleteReportsTask : BaseTask
    {
        #region Fields

        public static readonly Guid TaskGuid = new Guid("{A4E6E53B-563C-407a-B9F6-19077BA6F28A}");

        private static DeleteReportsTask _instance;

        /// <summary>
        /// Set only while the task object is being built, so a re-entrant call in that window does
        /// not get a new object.
        /// </summary>
        private static bool inProgress;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Builds and registers the task without returning it, for callers that only need it to
        /// exist.
        /// </summary>
        public static void Create()
        {
            if (_instance != null || inProgress)
                return;

            inProgress = true;
            _instance = new DeleteReportsTask
            {
                Id = TaskGuid,
                Name = Strings.DeleteFilesFoldersTaskName,
                NameForAnalyser = string.Empty,
                Description = Strings.DeleteFilesFoldersTaskDescription,
                ShowWhatToDelete = true
            };
            AllTasks.Add(TaskGuid, _instance);
            inProgress = false;
        }

        /// <summary>
        /// Returns exactly the result of SecureDeleteReport on the given report list: true on
        /// success, false otherwise.
        /// </summary>
        public static bool DeleteReportList(XmlReportLite fileNamesOfReportsToDelete, EraseMethod method)
        {
            if (!fileNamesOfReportsToDelete.SecureDeleteReport(method))
                return false;
            return true;
        }

        #endregion Methods

        #region Properties

        public static DeleteReportsTask Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;
                // A call made while construction is running returns null instead of starting a
                // second build, so callers of Instance must handle a null result.
                if (inProgress)
                    return null;

                inProgress = true;
                _instance = new DeleteReportsTask
                {
                    Id = TaskGuid,
                    Name = Strings.DeleteFilesFoldersTaskName,
                    NameForAnalyser = string.Empty,
                    Description = Strings.DeleteFilesFoldersTaskDescription,
                    ShowWhatToDelete = true
                };
                AllTasks.Add(TaskGuid, _instance);
                inProgress = false;

                return _instance;
            }
        }

        #endregion Properties
    }
}
