using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base.Logging;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// Overwrites what a volume no longer uses: the tips of the last clusters of the files, the free clusters (filled with
    /// files of the pattern of each pass) and the free records of the file system (taken with small files). The fill is
    /// removed at the end; a fill left by an interrupted run lies in a folder of the volume root named with FillFolderPrefix.
    /// </summary>
    public class FreeSpaceWiper
    {
        /// <summary>The name of the folders of the fill begins with this.</summary>
        public const string FillFolderPrefix = ".oose_free_";

        // below the 4 GiB limit of FAT32
        private const long MaxFillFileSize = 1024L * 1024 * 1024;

        // the resident data of a file record of 1 KiB
        private const int RecordFileSize = 640;

        private const int ErrorDiskFull = 112;
        private const int ErrorHandleDiskFull = 39;

        private readonly int _bufferSize;
        private EraseProgressCallback? _progress;
        private bool _cancelled;

        public FreeSpaceWiper(int bufferSize)
        {
            _bufferSize = bufferSize;
        }

        /// <summary>Wipes the free space of the volume of the region; false when a part failed or it was cancelled.</summary>
        public bool WipeFreeSpace(RegionProperty region, EraseMethod method, FreeSpaceWipeOptions options, EraseProgressCallback? progress)
        {
            _progress = progress;
            _cancelled = false;

            var root = region.DriveLetter != 0 ? $"{(char)region.DriveLetter}:\\" : Path.TrimEndingDirectorySeparator(region.VolumeName) + "\\";
            var fillMethods = EraseMethodFactory.CreateFillMethods(method);
            var fillFolder = Path.Combine(root, FillFolderPrefix + Guid.NewGuid().ToString("N"));
            var result = true;

            Report(new EraseProgressData { ProcessStep = EraseProgressData.ProcessingStep.RunStart, IsStepChange = true, PassTotal = fillMethods.Count });

            try
            {
                var repaired = ClusterTipJournal.RepairIn(root);
                if (repaired > 0)
                    Internals.Log?.Info($"Free space {root}: {repaired} file(s) of an interrupted cluster tip wipe shrunk back");

                var clusterSize = ClusterSize(root);

                if (options.WipeClusterTips && !_cancelled)
                    result &= WipeClusterTips(root, clusterSize, fillMethods, fillFolder);

                if (options.WipeFreeSpace && !_cancelled)
                {
                    var reserve = region.DriveLetter != 0 ? FreeSpaceReserve.BytesFor(((char)region.DriveLetter).ToString()) : 0;
                    result &= FillFreeSpace(root, fillFolder, fillMethods, reserve, clusterSize);
                }

                if (options.WipeFileSystemRecords && !_cancelled)
                    result &= FillFileSystemRecords(root, fillFolder, fillMethods[^1], region.FileSystem);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                Internals.Log?.Error(ex, "Free space {0}: the erase stopped", root);
                Report(new EraseProgressData { IsError = true, Win32Error = (int)GetWin32Error(ex), ItemName = root });
                result = false;
            }
            finally
            {
                RemoveFill(fillFolder);
            }

            Report(new EraseProgressData { ProcessStep = EraseProgressData.ProcessingStep.RunComplete, IsStepChange = true, Progress = 100 });

            return result && !_cancelled;
        }

        /// <summary>Deletes a fill folder and what it holds; the number of files deleted.</summary>
        public static int RemoveFill(string fillFolder)
        {
            var removed = 0;

            if (!Directory.Exists(fillFolder))
                return 0;

            foreach (var file in Directory.EnumerateFiles(fillFolder, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(file);
                    removed++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Internals.Log?.Warning($"Free space: fill file {file} not deleted: {ex.Message}");
                }
            }

            try
            {
                Directory.Delete(fillFolder, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Internals.Log?.Warning($"Free space: fill folder {fillFolder} not deleted: {ex.Message}");
            }

            return removed;
        }

        private bool WipeClusterTips(string root, long clusterSize, List<IFillMethod> fillMethods, string fillFolder)
        {
            Report(new EraseProgressData { Phase = EraseProgressData.FreeSpacePhase.ClusterTips, ProcessStep = EraseProgressData.ProcessingStep.EnumStart, IsStepChange = true });

            var files = ClusterTipWiper.FindFiles(root, clusterSize,
                path => path.StartsWith(fillFolder, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).StartsWith(".oose_tips_", StringComparison.Ordinal),
                found => Report(new EraseProgressData { Phase = EraseProgressData.FreeSpacePhase.ClusterTips, ProcessStep = EraseProgressData.ProcessingStep.Enum, ItemTotal = found }));

            Report(new EraseProgressData { Phase = EraseProgressData.FreeSpacePhase.ClusterTips, ProcessStep = EraseProgressData.ProcessingStep.EnumComplete, IsStepChange = true, ItemTotal = files.Count });

            if (_cancelled)
                return false;

            Report(new EraseProgressData { Phase = EraseProgressData.FreeSpacePhase.ClusterTips, ProcessStep = EraseProgressData.ProcessingStep.EraseStart, IsStepChange = true, ItemTotal = files.Count, PassTotal = fillMethods.Count });

            using (var journal = ClusterTipJournal.TryCreate(root))
            {
                for (int i = 0; i < files.Count && !_cancelled; i++)
                {
                    for (int pass = 0; pass < fillMethods.Count; pass++)
                    {
                        if (!ClusterTipWiper.WipeTip(files[i], clusterSize, fillMethods[pass], journal))
                            break;
                    }

                    Report(new EraseProgressData
                    {
                        Phase = EraseProgressData.FreeSpacePhase.ClusterTips,
                        ProcessStep = EraseProgressData.ProcessingStep.Erase,
                        ItemName = files[i],
                        ItemCurrent = i + 1,
                        ItemTotal = files.Count,
                        PassCurrent = fillMethods.Count,
                        PassTotal = fillMethods.Count,
                        Progress = (int)((i + 1) * 100L / files.Count)
                    });
                }
            }

            Report(new EraseProgressData { Phase = EraseProgressData.FreeSpacePhase.ClusterTips, ProcessStep = EraseProgressData.ProcessingStep.EraseComplete, IsStepChange = true, ItemCurrent = files.Count, ItemTotal = files.Count, Progress = 100 });

            return !_cancelled;
        }

        // Each pass writes its pattern over the space the first pass took.
        private bool FillFreeSpace(string root, string fillFolder, List<IFillMethod> fillMethods, long reserve, long clusterSize)
        {
            Directory.CreateDirectory(fillFolder);

            // DriveInfo takes drive letters only; a region without one has a volume name root
            var toWrite = Math.Max(0, (new MelsaRa.Shared.Lib.Support.DriveInfoEx(root).FSProperties?.FreeBytes ?? 0) - reserve);
            var fillFiles = new List<(string Path, long Length)>();
            var buffer = new byte[_bufferSize];
            long totalWritten = 0;

            for (int pass = 0; pass < fillMethods.Count && !_cancelled; pass++)
            {
                var fill = fillMethods[pass];
                long passWritten = 0;

                Report(new EraseProgressData { Phase = EraseProgressData.FreeSpacePhase.FreeSpace, ProcessStep = EraseProgressData.ProcessingStep.EraseStart, IsStepChange = true, PassCurrent = pass + 1, PassTotal = fillMethods.Count });

                var fileCount = pass == 0 ? int.MaxValue : fillFiles.Count;
                for (int i = 0; i < fileCount && !_cancelled; i++)
                {
                    var path = pass == 0 ? Path.Combine(fillFolder, $"fill{i:D5}.tmp") : fillFiles[i].Path;
                    var length = pass == 0 ? Math.Min(MaxFillFileSize, toWrite - passWritten) : fillFiles[i].Length;

                    if (length <= 0)
                        break;

                    using var stream = new FileStream(path, pass == 0 ? FileMode.CreateNew : FileMode.Open, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough);
                    long written = 0;
                    var chunk = buffer.Length;
                    var full = false;

                    while (written < length && !_cancelled)
                    {
                        var count = (int)Math.Min(chunk, length - written);
                        fill.Fill(buffer, 0, count);

                        try
                        {
                            stream.Write(buffer, 0, count);
                        }
                        catch (IOException ex) when (IsDiskFull(ex))
                        {
                            // the rest is taken a cluster at a time
                            if (chunk > clusterSize)
                            {
                                chunk = (int)clusterSize;
                                continue;
                            }

                            full = true;
                            break;
                        }

                        written += count;
                        passWritten += count;
                        totalWritten += count;

                        Report(new EraseProgressData
                        {
                            Phase = EraseProgressData.FreeSpacePhase.FreeSpace,
                            ProcessStep = EraseProgressData.ProcessingStep.Erase,
                            PassCurrent = pass + 1,
                            PassTotal = fillMethods.Count,
                            TotalBytesErase = totalWritten,
                            Progress = toWrite > 0 ? (int)Math.Min(100, passWritten * 100 / toWrite) : 100
                        });
                    }

                    if (pass == 0)
                        fillFiles.Add((path, written));

                    if (full)
                        break;
                }

                Report(new EraseProgressData { Phase = EraseProgressData.FreeSpacePhase.FreeSpace, ProcessStep = EraseProgressData.ProcessingStep.EraseComplete, IsStepChange = true, PassCurrent = pass + 1, PassTotal = fillMethods.Count, TotalBytesErase = totalWritten, Progress = 100 });
            }

            Internals.Log?.Info($"Free space {root}: {totalWritten} bytes written in {fillFiles.Count} fill file(s), {reserve} bytes kept free");
            return !_cancelled;
        }

        // Free file records are taken by small files until the file system has none left; on NTFS the records to take
        // are at most as many as the MFT holds.
        private bool FillFileSystemRecords(string root, string fillFolder, IFillMethod fill, string fileSystem)
        {
            var folder = Path.Combine(fillFolder, "records");
            Directory.CreateDirectory(folder);

            var total = string.Equals(fileSystem, "NTFS", StringComparison.OrdinalIgnoreCase) ? MftRecordCount(root) : 0;
            var content = new byte[RecordFileSize];
            long done = 0;

            Report(new EraseProgressData { Phase = EraseProgressData.FreeSpacePhase.FileSystemRecords, ProcessStep = EraseProgressData.ProcessingStep.EraseStart, IsStepChange = true, ItemTotal = (int)Math.Min(total, int.MaxValue) });

            for (long i = 0; i < total && !_cancelled; i++)
            {
                fill.Fill(content, 0, content.Length);

                try
                {
                    using var stream = new FileStream(Path.Combine(folder, $"{i:D10}.rec"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1);
                    stream.Write(content, 0, content.Length);
                }
                catch (IOException ex) when (IsDiskFull(ex))
                {
                    break;
                }

                done++;

                if (done % 256 == 0)
                    Report(new EraseProgressData { Phase = EraseProgressData.FreeSpacePhase.FileSystemRecords, ProcessStep = EraseProgressData.ProcessingStep.Erase, ItemCurrent = (int)Math.Min(done, int.MaxValue), ItemTotal = (int)Math.Min(total, int.MaxValue), ItemDoneSize = done * RecordFileSize, Progress = (int)(done * 100 / total) });
            }

            Report(new EraseProgressData { Phase = EraseProgressData.FreeSpacePhase.FileSystemRecords, ProcessStep = EraseProgressData.ProcessingStep.EraseComplete, IsStepChange = true, ItemCurrent = (int)Math.Min(done, int.MaxValue), ItemTotal = (int)Math.Min(total, int.MaxValue), ItemDoneSize = done * RecordFileSize, Progress = 100 });

            Internals.Log?.Info($"Free space {root}: {done} file record(s) taken");
            return !_cancelled;
        }

        // false once the caller has cancelled
        private bool Report(EraseProgressData data)
        {
            if (_progress != null && !_progress(data))
                _cancelled = true;

            return !_cancelled;
        }

        private static bool IsDiskFull(IOException ex) => (ex.HResult & 0xFFFF) is ErrorDiskFull or ErrorHandleDiskFull;

        private static long ClusterSize(string root)
        {
            if (!GetDiskFreeSpace(root, out var sectorsPerCluster, out var bytesPerSector, out _, out _))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

            return (long)sectorsPerCluster * bytesPerSector;
        }

        // NTFS_VOLUME_DATA_BUFFER: BytesPerFileRecordSegment at 48, MftValidDataLength at 56
        private static long MftRecordCount(string root)
        {
            const uint FsctlGetNtfsVolumeData = 0x00090064;

            using var volume = CreateFile(@"\\.\" + Path.TrimEndingDirectorySeparator(root).TrimStart('\\', '?', '.'), 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (volume.IsInvalid)
                return 0;

            var data = new byte[96];
            if (!DiskManagement.DeviceIoControl(volume, FsctlGetNtfsVolumeData, null, 0, data, data.Length, out _, IntPtr.Zero))
                return 0;

            var recordSize = BitConverter.ToUInt32(data, 48);
            return recordSize == 0 ? 0 : BitConverter.ToInt64(data, 56) / recordSize;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetDiskFreeSpace(string rootPathName, out uint sectorsPerCluster, out uint bytesPerSector,
            out uint numberOfFreeClusters, out uint totalNumberOfClusters);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode,
            IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
    }
}
