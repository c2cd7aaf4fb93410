/*
 * Builds the single task that erases the temporary folders named by the TEMP environment variable.
 * The Instance getter creates the task as a child of DeleteWindowsAndAppFilesTask. It then reads
 * TEMP from the user scope and from the machine scope, and adds each non-empty value that
 * DerivedTargetGuard.IsPlausible accepts as a predefined folder target. The task is registered in
 * AllTasks under TaskGuid, and UpdateEnabledState turns it off in BlueCon.
 */
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Services;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Tasks
{
    [Serializable]
    public class DeleteTempWindowsFilesTask : BaseTask
    {
        #region Fields

        public static readonly Guid TaskGuid = new Guid("{2D10D36F-61EC-4250-B048-D30F404314BC}");

        private static DeleteTempWindowsFilesTask _instance;

        /// <summary>
        /// True while the getter is building the task. A call that comes back in during that time
        /// returns the current _instance, which may be null, instead of building again.
        /// </summary>
        private static bool inProgress;

        #endregion Fields

        #region Properties

        public static DeleteTempWindowsFilesTask Instance
        {
            get
            {
                if (_instance == null && !inProgress)
                {
                    inProgress = true;
                    _instance = new DeleteTempWindowsFilesTask
                    {
                        Id = TaskGuid,
                        Name = Strings.DeleteTempWindowsFilesTaskName,
                        NameForAnalyser = Strings.DeleteTempWindowsFilesTaskNameForAnalyser,
                        Description = Strings.DeleteTempWindowsFilesTaskDescription,
                        IsNotAvailibleInBlueCon = true,
                        Parent = DeleteWindowsAndAppFilesTask.Instance
                    };

                    // Declared outside the try blocks so the error log can show the path being
                    // added.
                    string tempPath = string.Empty;
                    // The user and machine lookups each have their own try, so a failure reading
                    // or adding one still lets the other be added.
                    try
                    {
                        // The User target reads the value stored for the current user, not this
                        // process's own environment, and the two can differ.
                        tempPath = Environment.GetEnvironmentVariable("TEMP",
                            EnvironmentVariableTarget.User);

                            // A scope with no TEMP set yields null or empty and adds nothing.
                            if (!string.IsNullOrEmpty(tempPath) && DerivedTargetGuard.IsPlausible(tempPath))
                            {
                                _instance.PredefinedEraseTargets?.Add(new MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets.FolderTarget(tempPath, true));
                                Logging.Internals.Log?.Debug("Added user TEMP folder: " + tempPath);
                            }
                    }
                    catch (Exception ex)
                    {
                        Logging.Internals.Log?.Error(ex, "Failed to add user TEMP folder: " + tempPath);
                    }

                    try
                    {
                        // The machine value is looked up on its own. When both scopes name the
                        // same folder and it passes the checks, Add is called twice with that
                        // path.
                        tempPath = Environment.GetEnvironmentVariable("TEMP",
                              EnvironmentVariableTarget.Machine);

                            if (!string.IsNullOrEmpty(tempPath) && DerivedTargetGuard.IsPlausible(tempPath))
                            {
                                _instance.PredefinedEraseTargets?.Add(new MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets.FolderTarget(tempPath, true));
                                Logging.Internals.Log?.Debug("Added machine TEMP folder: " + tempPath);
                            }
                    }
                    catch (Exception ex)
                    {
                        Logging.Internals.Log?.Error(ex, "Failed to add machine TEMP folder: " + tempPath);
                    }

                    AllTasks.Add(TaskGuid, _instance);
                }
                inProgress = false;

                return _instance;
            }
        }

        #endregion Properties

        public override void UpdateEnabledState()
        {
            // Enabled is false in BlueCon and true otherwise. The null check covers the case where
            // Instance yields null.
            if (Instance != null)
            {
                Instance.Enabled = !SharedConfig.IsBlueCon;
            }
        }
    }
}
