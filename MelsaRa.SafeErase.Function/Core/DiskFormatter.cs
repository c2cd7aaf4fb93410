/*
 * Turns an erased disk into one formatted volume through the Storage WMI namespace, one step after
 * another. It finds the disk by number, stops on read-only, brings an offline disk online,
 * refreshes it and checks its identity again, then clears any existing partition table. It then
 * initializes the disk with the planned style, creates one maximum-size partition without a
 * letter, polls for its volume, formats it and tries to add a drive letter. Each provider call
 * goes through Invoke, which turns a nonzero ReturnValue into an error string, and the first error
 * ends the sequence as a Failed result. Exceptions are also reported as Failed, while a missing
 * drive letter still counts as Formatted.
 */
using MelsaRa.SafeErase.Function.Platform;
using System;
using System.Linq;
using System.Management;
using System.Threading;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// Initialises a disk and formats one volume on it: a partition table, one partition covering the whole disk,
    /// a filesystem in it.
    ///
    /// The work goes through the Windows Storage management WMI provider: MSFT_Disk.Clear, MSFT_Disk.Initialize,
    /// MSFT_Disk.CreatePartition, MSFT_Volume.Format and MSFT_Partition.AddAccessPath.
    /// </summary>
    public static class DiskFormatter
    {
        private const string StorageNamespace = @"\\.\root\Microsoft\Windows\Storage";
        /// <summary>
        /// Value of MSFT_Disk.PartitionStyle for a disk without a partition table; any other value
        /// makes the code run Clear before Initialize.
        /// </summary>
        private const ushort PartitionStyleRaw = 0;
        /// <summary>
        /// WaitForVolume looks for the new volume every half second until this much time has passed
        /// since its first lookup.
        /// </summary>
        private static readonly TimeSpan VolumeTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Initialises the disk and formats it. Returns what actually happened — a disk that cannot be initialised or
        /// formatted is a reported outcome, not an exception: the erase itself has succeeded, and the log must still name it.
        /// </summary>
        public static DiskFormatResult InitializeAndFormat(uint driveNumber, DiskFormatPlan plan, EraseTargetIdentity? erased = null)
        {
            ArgumentNullException.ThrowIfNull(plan);

            Internals.Log?.Info($"Disk {driveNumber}: initializing ({plan.PartitionStyleName}) and formatting ({plan.FileSystem})");

            try
            {
                var scope = new ManagementScope(StorageNamespace);
                // Connect throws if the namespace cannot be reached; the catch below turns that
                // into a Failed result.
                scope.Connect();

                // The using declaration disposes the disk object on every return path, including
                // the early Fail returns.
                using var disk = FindFirst(scope, $"SELECT * FROM MSFT_Disk WHERE Number = {driveNumber}");
                if (disk == null)
                {
                    return Fail(driveNumber, plan, "the disk was not found");
                }

                // ToBool reads a missing or non-bool value as false, so only an explicit true
                // stops here.
                if (ToBool(disk["IsReadOnly"]))
                {
                    return Fail(driveNumber, plan, "the disk is read-only");
                }

                // a disk offline would not accept the partition table
                if (ToBool(disk["IsOffline"]))
                {
                    var onlineError = Invoke(disk, "Online");
                    if (onlineError != null)
                    {
                        return Fail(driveNumber, plan, onlineError);
                    }
                }

                // refresh from the device: the disk may carry a partition table written by the erase
                Invoke(disk, "Refresh");
                // Refresh's own error is ignored; Get then re-reads the properties, so the
                // identity, Size and PartitionStyle checks below see current values.
                disk.Get();

                // the disk may have been renumbered since the erase, so its identity is checked again
                if (erased != null
                    && !erased.MatchesDisk(
                        disk["SerialNumber"] as string,
                        (long)ToUInt64(disk["Size"]),
                        disk["UniqueId"] as string,
                        null))
                {
                    // This check runs before Clear and Initialize, so a mismatch ends the call
                    // before any partition table is touched.
                    return Fail(driveNumber, plan, "the disk with this number is not the erased disk any more");
                }

                // a disk that still carries a partition table is cleared before it is initialized
                if (ToUInt16(disk["PartitionStyle"]) != PartitionStyleRaw)
                {
                    // RemoveData and RemoveOEM ask Clear to remove data and OEM partitions as
                    // well; a disk that is already raw skips this step.
                    var clearError = Invoke(disk, "Clear", p =>
                    {
                        p["RemoveData"] = true;
                        p["RemoveOEM"] = true;
                    });
                    if (clearError != null)
                    {
                        return Fail(driveNumber, plan, clearError);
                    }
                }

                // The plan's enum value is cast straight to the provider's PartitionStyle code, so
                // the DiskPartitionStyle values have to equal the provider's codes.
                var initializeError = Invoke(disk, "Initialize", p => p["PartitionStyle"] = (ushort)plan.PartitionStyle);
                if (initializeError != null)
                {
                    return Fail(driveNumber, plan, initializeError);
                }

                // the whole disk, without a drive letter: the letter is assigned after the format
                uint createdPartition = 0;
                // The new partition number is read from the embedded CreatedPartition object; if
                // that is absent, createdPartition stays 0 and the volume search below looks for
                // partition 0.
                var partitionError = Invoke(
                    disk,
                    "CreatePartition",
                    p =>
                    {
                        p["UseMaximumSize"] = true;
                        p["AssignDriveLetter"] = false;
                    },
                    result => createdPartition = ToUInt32((result["CreatedPartition"] as ManagementBaseObject)?["PartitionNumber"]));
                if (partitionError != null)
                {
                    return Fail(driveNumber, plan, partitionError);
                }

                // The volume can show up later than the partition, hence the polling; a timeout
                // gives, for example, "the volume of partition 2 did not appear".
                using var volume = WaitForVolume(scope, driveNumber, createdPartition);
                if (volume == null)
                {
                    return Fail(driveNumber, plan, $"the volume of partition {createdPartition} did not appear");
                }

                // Full = false requests a quick format, and the empty label leaves the volume
                // unnamed.
                var formatError = Invoke(volume, "Format", p =>
                {
                    p["FileSystem"] = plan.FileSystem;
                    p["FileSystemLabel"] = string.Empty;
                    p["Full"] = false;
                    p["Force"] = true;
                });
                if (formatError != null)
                {
                    return Fail(driveNumber, plan, formatError);
                }

                // The letter is assigned only after a successful format and never turns the result
                // into a failure: any problem yields null and the result is still Formatted, just
                // without a letter.
                var letter = AssignDriveLetter(scope, driveNumber, createdPartition);

                Internals.Log?.Info($"Disk {driveNumber}: initialized ({plan.PartitionStyleName}) and formatted ({plan.FileSystem}), drive letter {letter?.ToString() ?? "none"}");
                return DiskFormatResult.Formatted(plan, letter);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, $"Disk {driveNumber}: initializing and formatting failed");
                // Covers WMI exceptions and conversion errors alike; the exception message becomes
                // the Error text. This path writes an error log entry rather than Fail's warning.
                return DiskFormatResult.Failed(plan, ex.Message);
            }
        }

        /// <summary>
        /// Common exit for failed steps: logs a warning and wraps the message in a Failed result
        /// that carries the plan's style and filesystem.
        /// </summary>
        private static DiskFormatResult Fail(uint driveNumber, DiskFormatPlan plan, string error)
        {
            Internals.Log?.Warning($"Disk {driveNumber}: erased, but not formatted: {error}");
            return DiskFormatResult.Failed(plan, error);
        }

        /// <summary>
        /// Returns the assigned letter, or null when the partition is not found, AddAccessPath
        /// reports an error, the re-read DriveLetter is not an ASCII letter, or anything throws; no
        /// exception leaves this method.
        /// </summary>
        private static char? AssignDriveLetter(ManagementScope scope, uint driveNumber, uint partitionNumber)
        {
            try
            {
                using var partition = FindPartition(scope, driveNumber, partitionNumber);
                if (partition == null)
                {
                    return null;
                }

                var error = Invoke(partition, "AddAccessPath", p => p["AssignDriveLetter"] = true);
                if (error != null)
                {
                    // the volume exists and is mounted even without a letter; nothing is lost, but it is worth knowing
                    Internals.Log?.Warning($"Disk {driveNumber}: no drive letter assigned: {error}");
                    return null;
                }

                // Re-reads the partition so that DriveLetter shows the assignment; a value that is
                // not an ASCII letter yields null.
                partition.Get();
                return partition["DriveLetter"] is char c && char.IsAsciiLetter(c) ? c : (char?)null;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, $"Disk {driveNumber}: assigning a drive letter failed");
                return null;
            }
        }

        /// <summary>
        /// Queries the partition again on every pass and returns the first related MSFT_Volume that
        /// is a ManagementObject, which the caller then owns and disposes. Returns null once
        /// VolumeTimeout has passed.
        /// </summary>
        private static ManagementObject? WaitForVolume(ManagementScope scope, uint driveNumber, uint partitionNumber)
        {
            var deadline = DateTime.UtcNow + VolumeTimeout;

            while (true)
            {
                using (var partition = FindPartition(scope, driveNumber, partitionNumber))
                {
                    if (partition != null)
                    {
                        using var volumes = partition.GetRelated("MSFT_Volume");
                        foreach (ManagementBaseObject volume in volumes)
                        {
                            if (volume is ManagementObject v)
                            {
                                return v;
                            }
                            volume.Dispose();
                        }
                    }
                }

                // The deadline is checked only after a lookup, so at least one lookup runs even if
                // the timeout were zero.
                if (DateTime.UtcNow >= deadline)
                {
                    return null;
                }

                Thread.Sleep(500);
            }
        }

        private static ManagementObject? FindPartition(ManagementScope scope, uint driveNumber, uint partitionNumber)
        {
            return FindFirst(scope, $"SELECT * FROM MSFT_Partition WHERE DiskNumber = {driveNumber} AND PartitionNumber = {partitionNumber}");
        }

        /// <summary>
        /// Returns the first ManagementObject in the results, or null if there is none; the
        /// returned object belongs to the caller, and the other results are disposed here.
        /// </summary>
        private static ManagementObject? FindFirst(ManagementScope scope, string query)
        {
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            using var results = searcher.Get();

            ManagementObject? first = null;

            foreach (ManagementBaseObject result in results)
            {
                if (first == null && result is ManagementObject instance)
                {
                    first = instance;
                    continue;
                }

                result.Dispose();
            }

            return first;
        }

        /// <summary>
        /// Calls a method, reading the return value. Returns null on success, otherwise a description carrying the
        /// extended status message the provider reports.
        /// </summary>
        private static string? Invoke(ManagementObject obj, string method, Action<ManagementBaseObject>? setParameters = null, Action<ManagementBaseObject>? readResult = null)
        {
            // Parameters are fetched only when a setter is given; otherwise the method is invoked
            // with null in-parameters, as for Online and Refresh.
            var inParams = setParameters == null ? null : obj.GetMethodParameters(method);
            if (inParams != null)
            {
                setParameters!(inParams);
            }

            // The out-parameter object is disposed when Invoke returns, so readResult has to copy
            // any value it needs rather than keep the object.
            using var result = obj.InvokeMethod(method, inParams, null);

            inParams?.Dispose();

            // A missing ReturnValue also reads as 0 through ToUInt32 and so counts as success.
            var returnValue = ToUInt32(result["ReturnValue"]);
            if (returnValue != 0)
            {
                return DescribeError(method, returnValue, result);
            }

            // readResult runs only after a zero return value, so a value such as CreatedPartition
            // is never read from a failed call.
            readResult?.Invoke(result);

            return null;
        }

        /// <summary>
        /// Builds text such as "Format failed (42): message" from the Message of the embedded
        /// ExtendedStatus object, or "Format failed (42)" when there is none. A ManagementException
        /// raised while reading it is swallowed, so the error text is still produced.
        /// </summary>
        private static string DescribeError(string method, uint returnValue, ManagementBaseObject result)
        {
            string? detail = null;

            try
            {
                if (result.Properties["ExtendedStatus"]?.Value is ManagementBaseObject status)
                {
                    detail = status["Message"]?.ToString();
                }
            }
            catch (ManagementException)
            {
            }

            return string.IsNullOrWhiteSpace(detail) ? $"{method} failed ({returnValue})" : $"{method} failed ({returnValue}): {detail!.Trim()}";
        }

        /// <summary>
        /// Anything other than a boxed true, including null, reads as false.
        /// </summary>
        private static bool ToBool(object? value) => value is bool b && b;

        /// <summary>
        /// Null becomes 0, which for PartitionStyle equals PartitionStyleRaw and so skips Clear;
        /// Convert throws on values out of range, and the outer catch reports that.
        /// </summary>
        private static ushort ToUInt16(object? value) => value == null ? (ushort)0 : Convert.ToUInt16(value);

        private static uint ToUInt32(object? value) => value == null ? 0u : Convert.ToUInt32(value);

        private static ulong ToUInt64(object? value) => value == null ? 0UL : Convert.ToUInt64(value);
    }
}
