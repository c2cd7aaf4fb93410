/*
 * Builds the single task that wipes free space on chosen volumes, and holds its options in the
 * static Parameter. The Instance getter and Create build the same object and set Enabled from
 * administrator rights and the free space wiping policy. They then copy the cluster tip, free
 * space and MFT record options from the user settings into Parameter and register the task in
 * AllTasks under TaskGuid. AddObjectNamesToSelectedObjects matches drive letters against the
 * partitions reported by ManagedMethods.GetDrivesAndRegions and adds each match to the user's
 * selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using Settings = MelsaRa.SafeErase.Function.Configuration.Settings;

namespace MelsaRa.SafeErase.Function.Tasks
{
    public class FreeSpaceWipingTask : BaseTask
    {
        #region Fields

        public static readonly Guid TaskGuid = new Guid("{959A0CAC-269A-4572-B771-0765192FCA35}");

        private static bool inProgress;
        private static FreeSpaceWipingTask _instance;
        /// <summary>
        /// A public static field, so assignments to its members change the stored struct in place.
        /// It holds the values copied when the task was built.
        /// </summary>
        public static FreeSpaceWipingParameter Parameter;

        #endregion Fields

        #region Structs

        /// <summary>
        /// Three independent switches for what the wipe covers.
        /// </summary>
        public struct FreeSpaceWipingParameter
        {
            #region Fields

            public bool EraseClusterTips;
            public bool EraseFreeSpace;
            public bool EraseMFTRecords;

            #endregion Fields
        }

        #endregion Structs

        #region Properties

        public static FreeSpaceWipingTask Instance
        {
            get
            {
                if (_instance == null && !inProgress)
                {
                    inProgress = true;
                    _instance = new FreeSpaceWipingTask
                    {
                        Id = TaskGuid,
                        Name = Strings.FreeSpaceWipingTaskName,
                        NameForAnalyser = string.Empty,
                        Description = Strings.FreeSpaceWipingTaskDescription,
                        ShowWhatToDelete = true,
                        IsNotAvailibleInTrialPhase = true,
                    };
                    _instance.UpdateEnabledState();
                    Parameter.EraseClusterTips = SharedConfig.UserSettings.EraseClusterTips;
                    // Free space erasing is off for non-administrators regardless of the user
                    // setting; for example, a setting of true without admin rights gives false.
                    Parameter.EraseFreeSpace = SharedConfig.UserSettings.EraseFreeSpace && CommonUtilities.UserIsAdministrator;
                    Parameter.EraseMFTRecords = SharedConfig.UserSettings.EraseMFT;
                    // Registration follows the Parameter setup, so the task reached through
                    // AllTasks already has its options.
                    AllTasks.Add(TaskGuid, _instance);
                    inProgress = false;
                }

                return _instance;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Hides the base Create and repeats the getter's steps without returning the task. It does
        /// nothing when the task exists or is being built.
        /// </summary>
        public static new void Create()
        {
            if (_instance != null || inProgress) return;
            inProgress = true;
            _instance = new FreeSpaceWipingTask
            {
                Id = TaskGuid,
                Name = Strings.FreeSpaceWipingTaskName,
                NameForAnalyser = string.Empty,
                Description = Strings.FreeSpaceWipingTaskDescription,
                ShowWhatToDelete = true,
                IsNotAvailibleInTrialPhase = true,
            };
            _instance.UpdateEnabledState();
            Parameter.EraseClusterTips = SharedConfig.UserSettings.EraseClusterTips;
            Parameter.EraseFreeSpace = SharedConfig.UserSettings.EraseFreeSpace && CommonUtilities.UserIsAdministrator;
            Parameter.EraseMFTRecords = SharedConfig.UserSettings.EraseMFT;
            AllTasks.Add(TaskGuid, _instance);
            inProgress = false;
        }

        public override void UpdateEnabledState()
        {
            if (Instance != null)
            {
                // Needs both administrator rights and the policy flag; if either is false, the
                // task is disabled.
                Instance.Enabled = CommonUtilities.UserIsAdministrator && Settings.GlobalSettings.Policy_AllowFreeSpaceWiping;
            }
        }

        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            // The drives are listed once and reused for every name.
            List<EraseTarget> drivesAndRegions
                = ManagedMethods.GetDrivesAndRegions(
                    excludeRawPartitions: false,
                excludeUnpartitionedAreas: false,
                disableDisks: false,
                disableRegions: false);
            foreach (string objectToAdd in objectsToAdd)
            {
                foreach (EraseTarget drive in drivesAndRegions)
                {
                    // Null or empty names are skipped, because objectToAdd[0] would throw on an
                    // empty string.
                    if (!string.IsNullOrEmpty(objectToAdd))
                    {
                        if (drive is MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets.PartitionTarget partitionTarget)
                        {
                            if (!string.IsNullOrEmpty(partitionTarget.VolumeLetter))
                            {
                                if (partitionTarget.VolumeLetter.Length >= 1)
                                {
                                    Logging.Internals.Log?.Debug($"Comparing {objectToAdd[0]} with {partitionTarget.VolumeLetter[0]}");
                                    // Compares the first characters ignoring case, like
                                    // DiskEraseTask, but keeps scanning. Every partition whose
                                    // letter starts with that character is therefore added, not
                                    // only the first one.
                                    if (partitionTarget.VolumeLetter[0].ToString().Equals(objectToAdd[0].ToString(), StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        Logging.Internals.Log?.Debug("Added " + partitionTarget.VolumeLetter);
                                        // Targets are added to the shared instance's selection,
                                        // whichever object this method was called on.
                                        _instance?.UserSelectedEraseTargets?.Add(drive);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion Methods
    }
}
