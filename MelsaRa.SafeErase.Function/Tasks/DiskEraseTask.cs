/*
 * Builds the single task that erases whole disks or partitions, and turns drive letters into erase
 * targets for it. Create and the Instance getter build the same object, set Enabled from whether
 * the user is an administrator, and register it in AllTasks under TaskGuid.
 * AddObjectNamesToSelectedObjects passes each given name to GetObjectForEraseViaDriveLetter. That
 * method searches the current drives and regions for a partition with the same letter, and each
 * match is added to the user's selection.
 */
using System;
using System.ComponentModel;
using System.Security.Principal;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.Function.Tasks
{
    public class DiskEraseTask : BaseTask
    {
        #region Fields

        public static readonly Guid TaskGuid = new Guid("{24EE8C9D-2E7C-456f-8933-5777B6CB55CF}");

        private static DiskEraseTask _instance;
        /// <summary>
        /// Guards the build so a nested call during it gets the current _instance instead of
        /// creating a second object.
        /// </summary>
        private static bool inProgress;

        #endregion Fields

        #region Properties

        public static DiskEraseTask Instance
        {
            get
            {
                if (_instance == null && !inProgress)
                {
                    inProgress = true;
                    _instance = new DiskEraseTask
                    {
                        Id = TaskGuid,
                        Name = Strings.WipePartitionTaskName,
                        NameForAnalyser = string.Empty,
                        Description = Strings.WipePartitionTaskDescription,
                        ShowWhatToDelete = true,

                    };
                    // The object is created either way; Enabled is true only for an administrator.
                    _instance.UpdateEnabledState();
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
            _instance = new DiskEraseTask
            {
                Id = TaskGuid,
                Name = Strings.WipePartitionTaskName,
                NameForAnalyser = string.Empty,
                Description = Strings.WipePartitionTaskDescription,
                ShowWhatToDelete = true
            };
            _instance.UpdateEnabledState();
            AllTasks.Add(TaskGuid, _instance);
            inProgress = false;
        }

        public override void UpdateEnabledState()
        {
            // Writes to the shared instance, so the result is the same whichever task object this
            // is called on.
            if (Instance != null)
            {
                Instance.Enabled = CommonUtilities.UserIsAdministrator;
            }
        }

        #endregion Methods

        /// <summary>
        /// Get erase target for drive letter.
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        private static EraseTarget GetObjectForEraseViaDriveLetter(string driveLetter)
        {
            // A null or empty letter returns null before any drives are listed.
            if (string.IsNullOrEmpty(driveLetter))
                return null;

            //first check whether the drive with this letter corresponds to one of the drives/regions that are listed.
            var drivesAndRegions = ManagedMethods.GetDrivesAndRegions(
                excludeRawPartitions: false,
                excludeUnpartitionedAreas: false,
                disableDisks: false,
                disableRegions: false);
            // Disks and unpartitioned areas are passed over: only partitions with a letter can
            // match, and the first match wins.
            foreach (var target in drivesAndRegions)
            {
                if (target is MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets.PartitionTarget partitionTarget)
                {
                    if (!string.IsNullOrEmpty(partitionTarget.VolumeLetter))
                    {
                        if (partitionTarget.VolumeLetter.Length >= 1)
                        {
                            // Only the first character of each side is compared, ignoring case.
                            // For example, "d:\" and "D" both match a volume whose letter starts
                            // with D.
                            if (partitionTarget.VolumeLetter[0].ToString().Equals(driveLetter[0].ToString(), StringComparison.CurrentCultureIgnoreCase))
                            {
                                return target;
                            }
                        }
                    }
                }
            }

            return null;
        }

        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            // Names with no matching partition are skipped without a message. The drive list is
            // fetched again for every name, and matches are added to the shared instance's
            // selection rather than to this object's.
            foreach (string objectToAdd in objectsToAdd)
            {
                var target = GetObjectForEraseViaDriveLetter(objectToAdd);
                if (target != null)
                {
                    _instance?.UserSelectedEraseTargets?.Add(target);
                }
            }
        }

        /// <summary>
        /// Optional classification of this erase; reset by <see cref="ClearSelectedObjects"/>.
        /// </summary>
        public RecordClassification? ErasureClassification { get; set; }

        /// <summary>
        /// Clears the selected targets and resets the erasure classification.
        /// </summary>
        public override void ClearSelectedObjects()
        {
            base.ClearSelectedObjects();
            ErasureClassification = null;
        }
    }
}
