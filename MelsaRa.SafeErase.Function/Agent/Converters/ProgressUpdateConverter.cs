/*
 * Maps progress reports between the agent's ProgressUpdate model and the EAL callback data
 * classes. Free-space wiping and disk erase convert both ways; list erase, list move and un-erase
 * scan convert only from ProgressUpdate to EAL data. Each method builds a new object from its
 * input alone, with no shared state, so calls can come in any order. For free-space wiping, one
 * pair of item counters goes either to the cluster-tip file fields or to the file-system record
 * fields, chosen by IsFileSystemRecordStep, and the reverse conversion reads back from the same
 * pair. Null strings become empty, and fields the source lacks get fixed defaults.
 */
using System;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Agent.Converters
{
    /// <summary>
    /// Converts between Agent ProgressUpdate and EAL callback data classes.
    /// </summary>
    public static class ProgressUpdateConverter
    {
        /// <summary>
        /// Converts from agent ProgressUpdate to ListErase callback data.
        /// </summary>
        public static ListEraseCallbackData ToListEraseCallbackData(Models.ProgressUpdate progress)
        {
            // A ProcessStep of 0 is treated as unset and falls back to Erase. Any other value is
            // cast directly, even one with no named enum member. For example, ProcessStep 0 yields
            // Erase, so IsItemFound becomes true.
            var step = (ListEraseProcessingStep)(progress.ProcessStep != 0
                ? progress.ProcessStep : (int)ListEraseProcessingStep.Erase);
            // isErase drives two flags below. IsItemFound is set for every Erase step, but
            // IsItemErase only while IsItemDone is false, so a finished item reports found but not
            // erasing.
            bool isErase = step == ListEraseProcessingStep.Erase;

            // The uint cast of Win32Error keeps the bit pattern in the default unchecked context,
            // so -1 arrives as 4294967295. Null file names and link targets become empty strings.
            return new ListEraseCallbackData
            {
                Progress = (int)progress.PercentComplete,
                PassCurrent = progress.PassCurrent,
                PassTotal = progress.PassTotal,
                ItemName = progress.CurrentFile ?? string.Empty,
                ItemCurrent = progress.CurrentItem,
                ItemTotal = progress.TotalItems,
                TotalBytesErase = progress.BytesProcessed,
                CheckForCancelOnly = false,
                IsStepChange = progress.IsStepChange,
                ProcessStep = step,
                IsItemDone = progress.IsItemDone,
                Outcome = progress.Outcome,
                LinkTarget = progress.LinkTarget ?? string.Empty,
                IsItemErase = isErase && !progress.IsItemDone,
                IsItemFound = isErase,
                IsErrorOccurred = progress.IsError,
                Win32Error = (uint)progress.Win32Error
            };
        }

        /// <summary>
        /// Converts from agent ProgressUpdate to ListMove callback data.
        /// </summary>
        public static ListMoveCallbackData ToListMoveCallbackData(Models.ProgressUpdate progress)
        {
            // The update's step, done and error fields are not read. ProcessStep is always Move
            // and IsStepChange, IsItemDone and IsErrorOccurred are always false, so an error in
            // the ProgressUpdate does not reach this callback.
            return new ListMoveCallbackData
            {
                Progress = (int)progress.PercentComplete,
                PassCurrent = progress.PassCurrent,
                PassTotal = progress.PassTotal,
                ItemCurrent = progress.CurrentItem,
                ItemTotal = progress.TotalItems,
                TotalBytesErase = progress.BytesProcessed,
                IsStepChange = false,
                ProcessStep = ListMoveProcessingStep.Move,
                IsItemDone = false,
                IsErrorOccurred = false
            };
        }

        /// <summary>
        /// Converts from agent ProgressUpdate to FreeSpaceWiping callback data.
        /// </summary>
        public static FreeSpaceWipingCallbackData ToFreeSpaceWipingCallbackData(Models.ProgressUpdate progress)
        {
            // Unlike the list-erase path, there is no fallback for 0, so an unset step stays 0 and
            // IsFileSystemRecordStep returns false for it.
            var step = (FreeSpaceWipingProcessingStep)progress.ProcessStep;
            // isFs picks which of the two counter pairs receives CurrentItem and TotalItems. The
            // other pair is set to zero.
            bool isFs = IsFileSystemRecordStep(step);
            return new FreeSpaceWipingCallbackData
            {
                Progress = (int)progress.PercentComplete,
                PassCurrent = progress.PassCurrent,
                PassTotal = progress.PassTotal,
                TotalBytesErase = progress.BytesProcessed,
                ClusterTipFileName = progress.CurrentFile ?? string.Empty,
                // For FS record steps the item counters belong to FreeFSRecord*,
                // so the cluster-tip file counters are zero.
                ClusterTipFileCurrent = isFs ? 0 : progress.CurrentItem,
                ClusterTipFileTotal = isFs ? 0 : progress.TotalItems,
                FreeFSRecordCurrent = isFs ? progress.CurrentItem : 0,
                FreeFSRecordTotal = isFs ? progress.TotalItems : 0,
                DiskId = progress.DiskId,
                RegionId = progress.RegionId,
                ProcessStep = step,
                FreeClusterTotalBytesErase = progress.FreeClusterTotalBytesErase,
                FreeFSTotalBytesErase = progress.FreeFSTotalBytesErase,
                CheckForCancelOnly = false,
                IsStepChange = progress.IsStepChange,
                IsErrorOccurred = progress.IsError,
                Win32Error = (uint)progress.Win32Error
            };
        }

        /// <summary>
        /// Converts from FreeSpaceWiping callback data to agent ProgressUpdate.
        /// </summary>
        public static Models.ProgressUpdate FromFreeSpaceWipingCallbackData(
            string requestId, string operationType, FreeSpaceWipingCallbackData data)
        {
            // Counters are read from the pair that isFs selects, mirroring
            // ToFreeSpaceWipingCallbackData. Clamping to int.MaxValue before narrowing stops large
            // counts from wrapping negative, so 3,000,000,000 becomes 2,147,483,647.
            // ClusterTipFileName is copied as is, with no null-to-empty change.
            bool isFs = IsFileSystemRecordStep(data.ProcessStep);
            return new Models.ProgressUpdate
            {
                RequestId = requestId,
                OperationType = operationType,
                PercentComplete = data.Progress,
                PassCurrent = data.PassCurrent,
                PassTotal = data.PassTotal,
                BytesProcessed = data.TotalBytesErase,
                CurrentFile = data.ClusterTipFileName,
                CurrentItem = (int)Math.Min(isFs ? data.FreeFSRecordCurrent : data.ClusterTipFileCurrent, int.MaxValue),
                TotalItems = (int)Math.Min(isFs ? data.FreeFSRecordTotal : data.ClusterTipFileTotal, int.MaxValue),
                DiskId = data.DiskId,
                RegionId = data.RegionId,
                ProcessStep = (int)data.ProcessStep,
                IsStepChange = data.IsStepChange,
                FreeClusterTotalBytesErase = data.FreeClusterTotalBytesErase,
                FreeFSTotalBytesErase = data.FreeFSTotalBytesErase,
                IsError = data.IsErrorOccurred,
                Win32Error = (int)data.Win32Error
            };
        }

        /// <summary>
        /// Whether a FreeSpaceWiping process step refreshes the file-system record (MFT / FAT) counters.
        /// </summary>
        private static bool IsFileSystemRecordStep(FreeSpaceWipingProcessingStep step)
        {
            // Bitwise test: the result is true when step shares at least one bit with the union of
            // the twelve FAT and MFT members, so a value combining one of them with other flags
            // also counts. A step of 0 gives false.
            return (step & (FreeSpaceWipingProcessingStep.FATStartEnum | FreeSpaceWipingProcessingStep.FATEnum
                | FreeSpaceWipingProcessingStep.FATCompleteEnum | FreeSpaceWipingProcessingStep.FATStartErase
                | FreeSpaceWipingProcessingStep.FATErase | FreeSpaceWipingProcessingStep.FATCompleteErase
                | FreeSpaceWipingProcessingStep.MFTStartEnum | FreeSpaceWipingProcessingStep.MFTEnum
                | FreeSpaceWipingProcessingStep.MFTCompleteEnum | FreeSpaceWipingProcessingStep.MFTStartErase
                | FreeSpaceWipingProcessingStep.MFTErase | FreeSpaceWipingProcessingStep.MFTCompleteErase)) != 0;
        }

        /// <summary>
        /// Converts from agent ProgressUpdate to DiskErase callback data.
        /// </summary>
        public static DiskEraseCallbackData ToDiskEraseCallbackData(Models.ProgressUpdate progress)
        {
            // A field-for-field copy. Done and Format pass through unchanged, and the uint cast of
            // Win32Error keeps its bit pattern.
            return new DiskEraseCallbackData
            {
                DiskId = progress.DiskId,
                RegionId = progress.RegionId,
                SectorCurrent = progress.SectorCurrent,
                SectorTotal = progress.SectorTotal,
                Progress = (int)progress.PercentComplete,
                PassCurrent = progress.PassCurrent,
                PassTotal = progress.PassTotal,
                TotalBytesErase = progress.BytesProcessed,
                IsErrorOccurred = progress.IsError,
                Win32Error = (uint)progress.Win32Error,
                Done = progress.Done,
                Format = progress.Format
            };
        }

        /// <summary>
        /// Converts from DiskErase callback data to agent ProgressUpdate.
        /// </summary>
        public static Models.ProgressUpdate FromDiskEraseCallbackData(
            string requestId, string operationType, DiskEraseCallbackData data)
        {
            // Inverse of ToDiskEraseCallbackData. CurrentFile, item counters and ProcessStep are
            // not set and keep the defaults of ProgressUpdate.
            return new Models.ProgressUpdate
            {
                RequestId = requestId,
                OperationType = operationType,
                PercentComplete = data.Progress,
                PassCurrent = data.PassCurrent,
                PassTotal = data.PassTotal,
                BytesProcessed = data.TotalBytesErase,
                DiskId = data.DiskId,
                RegionId = data.RegionId,
                SectorCurrent = data.SectorCurrent,
                SectorTotal = data.SectorTotal,
                IsError = data.IsErrorOccurred,
                Win32Error = (int)data.Win32Error,
                Done = data.Done,
                Format = data.Format
            };
        }

        /// <summary>
        /// Converts from agent ProgressUpdate to UnErase scan callback data.
        /// </summary>
        public static UnEraseScanCallbackData ToUnEraseScanCallbackData(Models.ProgressUpdate progress)
        {
            // Only the percentage and the partition name are taken from the update. Phase is
            // always the fixed text "Scanning", and a null CurrentFile becomes an empty
            // PartitionName.
            return new UnEraseScanCallbackData
            {
                Progress = (int)progress.PercentComplete,
                PartitionName = progress.CurrentFile ?? string.Empty,
                Phase = "Scanning"
            };
        }
    }
}
