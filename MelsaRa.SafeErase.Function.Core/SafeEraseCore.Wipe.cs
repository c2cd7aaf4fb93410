using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// Securely erases single files and directory trees: overwrites the content,
/// scrambles the names and deletes the items.
/// </summary>
public class SafeEraseCore
{
    private const int DefaultBufferSize = 65536;

    /// <summary>Application-defined Win32 error code (customer bit set): erasing was cancelled with the item partly overwritten.</summary>
    public const int ErrorCancelledPartlyOverwritten = 0x20000982;

    private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    // Win32 access rights for handles opened through LinkFreeFile
    private const uint FileWriteData = 0x0002;
    private const uint FileReadAttributes = 0x0080;
    private const uint FileWriteAttributes = 0x0100;
    private const uint DeleteAccess = 0x00010000;

    public static Action<Exception, string> ErrorHandler { get; set; }

    /// <summary>
    /// Erases one file per the chosen <paramref name="method"/> (overwrite passes,
    /// name scrambling, deletion); reports through <paramref name="progressCallback"/>
    /// and returns success. Errors are also passed to <see cref="ErrorHandler"/>.
    /// </summary>
    public static bool WipeFile(string fileName, EraseMethod method,
        EraseProgressCallback progressCallback = null)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("File name cannot be null or empty.", nameof(fileName));
        }

        // The check uses the exact path, so a link is found by its own name.
        if (!File.Exists(FileSystemLinks.ExactPath(fileName)))
        {
            throw new FileNotFoundException("File not found.", fileName);
        }

        var fillMethods = EraseMethodFactory.CreateFillMethods(method);
        return WipeFileInternal(fileName, fillMethods, progressCallback, out _);
    }

    private static bool WipeFileInternal(string fileName, List<IFillMethod> fillMethods,
        EraseProgressCallback progressCallback, out EraseOutcome outcome)
    {
        outcome = EraseOutcome.Overwritten;
        var ioPath = FileSystemLinks.ExactPath(fileName);

        try
        {
            var fileInfo = new FileInfo(ioPath);
            var fileSize = fileInfo.Length;

            var buffer = new byte[DefaultBufferSize];

            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseStart,
                IsStepChange = true,
                ItemName = fileName,
                PassTotal = fillMethods.Count,
                ItemCurrent = 1,
                ItemTotal = 1
            });

            if (FileSystemLinks.IsLink(fileInfo))
            {
                // Only the name of the link is removed, never its target.
                DeleteName(ioPath, hasOtherNames: false);

                outcome = EraseOutcome.LinkRemoved;
                ReportLinkRemoved(progressCallback, fileName);
                return true;
            }

            var hasOtherNames = FileSystemLinks.HasMultipleHardLinks(ioPath);
            if (!hasOtherNames)
            {
                ClearReadOnlyOfFile(ioPath);
            }

            // Cloud file whose content is not present locally: only the placeholder is deleted.
            if (CloudFileDetector.IsContentNotLocal(ioPath))
            {
                DeleteName(ioPath, hasOtherNames);
                outcome = EraseOutcome.DeletedCloudOnly;

                progressCallback?.Invoke(new EraseProgressData
                {
                    ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                    IsStepChange = true,
                    IsItemDone = true,
                    Outcome = outcome,
                    ItemName = fileName,
                    ItemDoneSize = fileSize,
                    Progress = 100
                });

                return true;
            }

            // A file with further names (hard links) only loses this name:
            // overwriting would also destroy the content under the other names.
            if (hasOtherNames)
            {
                DeleteName(ioPath, hasOtherNames);
                outcome = EraseOutcome.HardLinkNameRemoved;

                progressCallback?.Invoke(new EraseProgressData
                {
                    ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                    IsStepChange = true,
                    IsItemDone = true,
                    Outcome = outcome,
                    ItemName = fileName,
                    ItemDoneSize = 0, // the content lives on under the other names
                    Progress = 100
                });

                return true;
            }

            // Overwritten, but not necessarily at the place where the content lies on disk.
            if (!OverwriteLocation.IsInPlace(fileName))
            {
                outcome = EraseOutcome.OverwrittenLocationNotGuaranteed;
            }

            // On Windows, overwrite, scramble and delete through one handle that
            // does not follow reparse points.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (!EraseThroughHandle(fileName, ioPath, fillMethods, buffer,
                        progressCallback, ref fileSize))
                {
                    // A pass was cancelled: the file is partly overwritten and stays.
                    return ReportCancelledPartlyOverwritten(progressCallback, fileName);
                }
            }
            else
            {
                bool overwritten;
                using (var fileStream = new FileStream(ioPath, FileMode.Open,
                    FileAccess.Write, FileShare.None))
                {
                    overwritten = OverwritePasses(fileSize, fillMethods, buffer,
                        (count, offset) =>
                        {
                            fileStream.Position = offset;
                            fileStream.Write(buffer, 0, count);
                        },
                        () => fileStream.Flush(true),
                        progressCallback, fileName);
                }

                if (!overwritten)
                {
                    // A pass was cancelled: the file is partly overwritten and stays.
                    return ReportCancelledPartlyOverwritten(progressCallback, fileName);
                }

                File.Delete(ScrambleFileName(ioPath));
            }

            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                IsStepChange = true,
                IsItemDone = true,
                Outcome = outcome,
                ItemName = fileName,
                ItemDoneSize = fileSize,
                Progress = 100
            });

            return true;
        }
        catch (Exception ex)
        {
            ErrorHandler?.Invoke(ex, $"Failed to wipe file: {fileName}");
            ReportError(progressCallback, fileName, ex);
            return false;
        }
    }

    /// <summary>
    /// Erases a directory tree: each file is overwritten per the chosen
    /// <paramref name="method"/>, file and directory names are scrambled before deletion.
    /// If the root itself is a directory link, only the link is removed.
    /// </summary>
    /// <param name="followLinks">True: links inside the tree are followed and their
    /// targets erased as well; false: only the links themselves are removed.</param>
    public static bool WipeDirectory(string directoryPath, EraseMethod method,
        EraseProgressCallback progressCallback, bool followLinks = false)
    {
        bool cancelled;
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            throw new ArgumentException("Directory path cannot be null or empty.", nameof(directoryPath));
        }

        // The check is on the path itself: a directory link is erased as such,
        // not classified as "not existing".
        directoryPath = FileSystemLinks.ExactPath(Path.TrimEndingDirectorySeparator(directoryPath));
        if (!Directory.Exists(directoryPath))
        {
            throw new DirectoryNotFoundException($"Directory not found: {directoryPath}");
        }

        try
        {
            var fillMethods = EraseMethodFactory.CreateFillMethods(method);

            // The root itself is a directory link: remove the link, never the target content.
            if (FileSystemLinks.IsLink(new DirectoryInfo(directoryPath)))
            {
                return DeleteDirectoryLink(directoryPath, progressCallback);
            }

            var walk = DirectoryWalk.Run(directoryPath, followLinks);
            var files = walk.Files;
            var followedFileLinks = walk.FollowedLinks.FindAll(link => !link.IsDirectory);
            var followedDirectoryLinks = walk.FollowedLinks.FindAll(link => link.IsDirectory);

            // Followed file links count in ItemTotal unless their target is already part of the tree.
            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseStart,
                IsStepChange = true,
                ItemTotal = files.Count + followedFileLinks.Count(link => !link.TargetAlreadyIncluded),
                PassTotal = fillMethods.Count
            });
            var cloudContentSeen = false; // a cloud-only file inside the tree was deleted
            var hadErrors = false;        // an item has not been erased and stays

            cancelled = false; // set when the progress receiver cancels
            EraseProgressCallback childProgress = progressCallback == null ? null
                : (ch => { var r = progressCallback(ch); cancelled |= !r; return r; });

            // Overwrite, scramble and delete the files.
            foreach (var file in files)
            {
                if (!WipeFileInternal(file.FullName, fillMethods, childProgress, out var outcome))
                {
                    // Cancelled: stop at once, the tree remains.
                    if (cancelled)
                    {
                        return false;
                    }

                    hadErrors = true;

                    continue;
                }

                if (LinkTargetPolicy.IsSameOrBelow(file.FullName, directoryPath))
                {
                    cloudContentSeen |= outcome == EraseOutcome.DeletedCloudOnly;
                }
            }

            // A followed file link: its target is erased, then the link name is removed.
            foreach (var link in followedFileLinks)
            {
                // A target already erased as part of the tree is not erased again.
                if (!link.TargetAlreadyIncluded && File.Exists(link.TargetPath)
                    && !WipeFileInternal(link.TargetPath, fillMethods, childProgress, out _))
                {
                    if (cancelled)
                    {
                        return false; // no deletion of a partly overwritten target, the tree remains
                    }

                    hadErrors = true; // link and target stay in the tree

                    continue;
                }

                DeleteName(link.LinkPath);
                ReportLinkFollowed(progressCallback, link);
            }

            foreach (var failedFolder in walk.FailedFolders)
            {
                ReportError(progressCallback, failedFolder,
                    new IOException($"The folder could not be read, so it is not erased: {failedFolder}"));
                hadErrors = true; // the tree must not be reported as erased
            }

            // Directory links that were not followed: only the link itself is removed.
            foreach (var directoryReparsePoint in walk.DirectoryLinks)
            {
                DeleteFolderItself(directoryReparsePoint);
                ReportLinkRemoved(progressCallback, directoryReparsePoint);
            }

            // Followed directory links: the link itself is removed here, the emptied
            // target tree after the tree has been deleted.
            foreach (var directoryLink in followedDirectoryLinks)
            {
                DeleteFolderItself(directoryLink.LinkPath);
                ReportLinkFollowed(progressCallback, directoryLink);
            }

            // A tree with errors is not deleted.
            if (hadErrors)
            {
                return false;
            }

            // Whatever entered the tree after the walk has not been erased;
            // the tree is then not deleted.
            var verification = DirectoryWalk.Run(directoryPath, false);
            if (verification.Files.Count > 0
                || verification.DirectoryLinks.Count > 0
                || verification.FailedFolders.Count > 0)
            {
                ReportError(progressCallback, directoryPath, new IOException(
                    $"The folder changed while it was erased, so it is not deleted: {directoryPath}"));
                hadErrors = true; // the tree must not be reported as erased
            }

            if (hadErrors)
            {
                return false;
            }

            // Alternate data streams of the directories are overwritten before deletion.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                foreach (var directory in walk.Directories)
                {
                    WipeAlternateDataStreams(directory, fillMethods);
                }

                WipeAlternateDataStreams(directoryPath, fillMethods);
            }

            // Anonymize the directory name, unless cloud content was involved.
            var erasedDirectoryName = directoryPath;
            if (!cloudContentSeen && !IsCloudDirectory(directoryPath))
            {
                erasedDirectoryName = ScrambleDirectoryName(directoryPath);
            }

            foreach (var directory in walk.Directories)
            {
                // The subdirectories now lie below the possibly scrambled root.
                ClearReadOnlyAttribute(Path.Combine(erasedDirectoryName,
                    Path.GetRelativePath(directoryPath, directory)));
            }

            // Clear read-only attribute on the root directory so
            // Directory.Delete works unconditionally. This is the one place
            // where the read-only guard is bypassed for folders.
            ClearReadOnlyAttribute(erasedDirectoryName);

            Directory.Delete(erasedDirectoryName, true);

            // Prepare the emptied target trees of followed directory links for deletion.
            foreach (var directoryLink in followedDirectoryLinks)
            {
                if (!directoryLink.TargetAlreadyIncluded)
                {
                    foreach (var destinationDirectory in directoryLink.Directories)
                    {
                        ClearReadOnlyAttribute(destinationDirectory);
                    }

                    ClearReadOnlyAttribute(directoryLink.TargetPath);
                }
            }

            // Delete the emptied target trees last, in reverse order of the walk.
            for (var r = followedDirectoryLinks.Count - 1; r >= 0; r--)
            {
                var directoryLink = followedDirectoryLinks[r];
                if (!directoryLink.TargetAlreadyIncluded && Directory.Exists(directoryLink.TargetPath))
                {
                    try
                    {
                        DeleteEmptiedTree(directoryLink.TargetPath, directoryLink.Directories);
                    }
                    catch (Exception ex)
                    {
                        ErrorHandler?.Invoke(ex, $"Failed to delete followed link target: {directoryLink.TargetPath}");
                        ReportError(progressCallback, directoryLink.TargetPath, ex);
                        return false; // the target tree remained
                    }
                }
            }

            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                IsStepChange = true,
                Progress = 100
            });
            return true;
        }
        catch (Exception ex)
        {
            ErrorHandler?.Invoke(ex, $"Failed to wipe directory: {directoryPath}");
            ReportError(progressCallback, directoryPath, ex);
            return false;
        }
    }

    private static bool IsCloudDirectory(string directoryPath)
    {
        return CloudFileDetector.IsContentNotLocal(directoryPath)
            || CloudFileDetector.IsCloudFile(directoryPath);
    }

    private static string GenerateRandomName(int length)
    {
        var chars = new char[length];
        Span<byte> bytes = stackalloc byte[length];
        RandomNumberGenerator.Fill(bytes);

        for (var i = 0; i < length; i++)
        {
            chars[i] = Chars[bytes[i] % Chars.Length];
        }

        return new string(chars);
    }

    private static void ClearReadOnlyAttribute(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Clears the read-only attribute of the path itself without following a reparse point
    /// (File.SetAttributes would change the link target). Outside Windows the
    /// path-based variant is used.
    /// </summary>
    private static void ClearReadOnlyOfFile(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            ClearReadOnlyAttribute(path);
            return;
        }

        try
        {
            // First probe with read access only; a second handle is only opened if the bit is set.
            using (var probe = LinkFreeFile.Open(path, FileReadAttributes,
                       FileShare.Read | FileShare.Write | FileShare.Delete,
                       false, true))
            {
                if ((LinkFreeFile.GetAttributes(probe) & FileAttributes.ReadOnly) == 0)
                {
                    return; // already writable, no second handle needed
                }
            }

            using var handle = LinkFreeFile.Open(path, FileReadAttributes | FileWriteAttributes,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                false, true);
            var attributes = LinkFreeFile.GetAttributes(handle);
            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                LinkFreeFile.SetAttributes(handle, attributes & ~FileAttributes.ReadOnly);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Deletes the name at the path itself through a handle that does not follow
    /// reparse points, so a link is removed and not its target.
    /// </summary>
    private static void DeleteName(string fileName, bool hasOtherNames = false)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            using var handle = LinkFreeFile.Open(fileName,
                DeleteAccess | FileReadAttributes,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                false, true);
            // The read-only attribute is only ignored for a name of a file with further
            // names, whose attribute was deliberately left untouched.
            var readOnly = (LinkFreeFile.GetAttributes(handle) & FileAttributes.ReadOnly) != 0;
            LinkFreeFile.MarkForDeletion(handle, hasOtherNames && readOnly);
        }
        else
        {
            File.Delete(fileName);
        }
    }

    /// <summary>
    /// Deletes a folder (real or link) through a handle that does not follow reparse
    /// points: for a link only the link itself is removed, not the target content.
    /// </summary>
    private static void DeleteFolderItself(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            Directory.Delete(path);
            return;
        }

        using var handle = LinkFreeFile.Open(path,
            DeleteAccess | FileReadAttributes,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            true, true);
        LinkFreeFile.MarkForDeletion(handle, false);
    }

    /// <summary>
    /// Deletes an emptied target tree of a followed directory link: the subdirectories
    /// deepest first, then the root, each through a handle that does not follow reparse points.
    /// </summary>
    private static void DeleteEmptiedTree(string root, IEnumerable<string> subdirectories)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            Directory.Delete(root, true);
            return;
        }

        foreach (var directory in subdirectories.OrderByDescending(folder => folder.Length))
        {
            if (Directory.Exists(FileSystemLinks.ExactPath(directory)))
            {
                DeleteFolderItself(directory);
            }
        }

        DeleteFolderItself(root);
    }

    /// <summary>
    /// Overwrites, scrambles and deletes a file through one exclusive handle that does not
    /// follow reparse points. Returns false if the progress receiver cancelled a pass.
    /// </summary>
    private static bool EraseThroughHandle(string fileName, string ioPath, List<IFillMethod> fillMethods,
        byte[] buffer, EraseProgressCallback progressCallback, ref long fileSize)
    {
        using var handle = LinkFreeFile.Open(ioPath,
            DeleteAccess | FileWriteAttributes | FileReadAttributes | FileWriteData,
            FileShare.None, false, false);
        var (size, linkCount) = LinkFreeFile.GetSizeAndLinks(handle);
        if (linkCount > 1)
        {
            // Overwriting would also destroy the content under the other names.
            throw new IOException($"The file has further names (hard links) now, so it is not overwritten: {fileName}");
        }

        fileSize = size;
        if (!OverwritePasses(size, fillMethods, buffer,
                (count, offset) => RandomAccess.Write(handle, buffer.AsSpan(0, count), offset),
                () => LinkFreeFile.Flush(handle), progressCallback, fileName))
        {
            return false;
        }

        WipeStreamsOf(handle, fillMethods, buffer);
        ScrambleOpenFile(handle, ioPath);
        LinkFreeFile.MarkForDeletion(handle, false);
        return true;
    }

    /// <summary>
    /// Writes the fill patterns of all passes through the given write and flush actions.
    /// Progress is reported per block when <paramref name="itemName"/> is set; returns
    /// false if the receiver cancelled.
    /// </summary>
    private static bool OverwritePasses(long size, List<IFillMethod> fillMethods, byte[] buffer,
        Action<int, long> write, Action flush, EraseProgressCallback progressCallback,
        string itemName)
    {
        for (var currentPass = 0; currentPass < fillMethods.Count; currentPass++)
        {
            var method = fillMethods[currentPass];

            long position = 0;
            while (position < size)
            {
                var chunk = (int)Math.Min(buffer.Length, size - position);
                method.Fill(buffer, 0, chunk);
                write(chunk, position);
                position += chunk;

                if (itemName != null)
                {
                    var proceed = progressCallback?.Invoke(new EraseProgressData
                    {
                        ProcessStep = EraseProgressData.ProcessingStep.Erase,
                        ItemName = itemName,
                        PassCurrent = currentPass + 1,
                        PassTotal = fillMethods.Count,
                        Progress = (int)(position * 100.0 / size),
                        ItemCurrent = 1,
                        ItemTotal = 1
                    });

                    if (proceed == false)
                    {
                        flush();
                        return false;
                    }
                }
            }

            flush();
        }

        return true;
    }

    /// <summary>
    /// Reports that a pass was cancelled and the item remains partly overwritten;
    /// always returns false.
    /// </summary>
    private static bool ReportCancelledPartlyOverwritten(EraseProgressCallback progressCallback,
        string fileName)
    {
        progressCallback?.Invoke(new EraseProgressData
        {
            ProcessStep = EraseProgressData.ProcessingStep.Erase,
            ItemName = fileName,
            IsError = true,
            Win32Error = ErrorCancelledPartlyOverwritten
        });

        return false;
    }

    /// <summary>
    /// Overwrites all alternate data streams of an item with the same passes and
    /// patterns as the main content.
    /// </summary>
    private static void WipeStreamsOf(SafeFileHandle item, List<IFillMethod> fillMethods,
        byte[] buffer)
    {
        foreach (var stream in LinkFreeFile.GetStreamNames(item))
        {
            using var streamHandle = LinkFreeFile.OpenStream(item, stream,
                FileReadAttributes | FileWriteData);
            var (streamSize, _) = LinkFreeFile.GetSizeAndLinks(streamHandle);

            OverwritePasses(streamSize, fillMethods, buffer,
                (count, offset) => RandomAccess.Write(streamHandle,
                    buffer.AsSpan(0, count), offset),
                () => LinkFreeFile.Flush(streamHandle), null, null);
        }
    }

    /// <summary>
    /// Scrambles the name of an open file through its handle: first a random name of
    /// the same length, then "ZZZZZZZZ.ZZZ" (or a variant if that name is taken).
    /// </summary>
    private static void ScrambleOpenFile(SafeFileHandle handle, string filePath)
    {
        try
        {
            var extension = Path.GetExtension(filePath);
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
            var newFileName = GenerateRandomName(Math.Max(8, fileNameWithoutExtension.Length));
            var newExtension = GenerateRandomName(Math.Max(3, extension.Length > 0 ? extension.Length - 1 : 0));
            var randomName = newFileName + "." + newExtension;

            if (!LinkFreeFile.TryRename(handle, randomName))
            {
                return;
            }

            if (!LinkFreeFile.TryRename(handle, "ZZZZZZZZ.ZZZ"))
            {
                LinkFreeFile.TryRename(handle, "ZZZZZZZZ_" + GenerateRandomName(4) + ".ZZZ");
            }
        }
        catch (Exception ex)
        {
            ErrorHandler?.Invoke(ex, $"Failed to scramble filename: {filePath}");
        }
    }

    /// <summary>Final progress of a removed link: the link is gone, its target untouched.</summary>
    private static void ReportLinkRemoved(EraseProgressCallback progressCallback, string linkPath)
    {
        progressCallback?.Invoke(new EraseProgressData
        {
            ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
            IsStepChange = true,
            IsItemDone = true,
            Outcome = EraseOutcome.LinkRemoved,
            ItemName = linkPath,
            ItemDoneSize = 0,
            Progress = 100
        });
    }

    /// <summary>Final progress of a followed link: the link name is removed, its target erased.</summary>
    private static void ReportLinkFollowed(EraseProgressCallback progressCallback, FollowedLink link)
    {
        progressCallback?.Invoke(new EraseProgressData
        {
            ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
            IsStepChange = true,
            IsItemDone = true,
            Outcome = EraseOutcome.LinkFollowed,
            ItemName = link.LinkPath,
            LinkTarget = link.TargetPath,
            ItemDoneSize = 0, // the target's size is counted where the target is erased
            Progress = 100
        });
    }

    /// <summary>
    /// The root to erase is itself a directory link: only the link is removed, never
    /// the target content. Reports start, the removed link and completion.
    /// </summary>
    private static bool DeleteDirectoryLink(string linkPath, EraseProgressCallback progressCallback)
    {
        progressCallback?.Invoke(new EraseProgressData
        {
            ProcessStep = EraseProgressData.ProcessingStep.EraseStart,
            IsStepChange = true,
            ItemTotal = 0 // the target content is not erased
        });
        DeleteFolderItself(linkPath);
        ReportLinkRemoved(progressCallback, linkPath);
        progressCallback?.Invoke(new EraseProgressData
        {
            ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
            IsStepChange = true,
            Progress = 100
        });
        return true;
    }

    /// <summary>
    /// Reports an error for an item with the Win32 error code taken from the exception.
    /// </summary>
    private static void ReportError(EraseProgressCallback progressCallback, string itemName, Exception ex)
    {
        if (progressCallback == null)
        {
            return;
        }

        try
        {
            progressCallback(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                ItemName = itemName,
                IsError = true,
                Win32Error = ExtractWin32ErrorCode(ex)
            });
        }
        catch
        {
            // a failing receiver must not break the error path
        }
    }

    /// <summary>
    /// Win32 error code carried in the exception's HRESULT (FACILITY_WIN32),
    /// otherwise ERROR_ACCESS_DENIED.
    /// </summary>
    private static int ExtractWin32ErrorCode(Exception ex)
    {
        const uint severityErrorBit = 0x80000000;
        var hResult = (uint)ex.HResult;
        var isWin32FailureCode = (hResult & 0xFFFF0000) == (severityErrorBit | (7u << 16));
        if (!isWin32FailureCode)
        {
            return 5; // no Win32 code in the HRESULT -> denied
        }

        var errorCode = (int)(hResult & 0xFFFF);
        return errorCode == 0 ? 5 : errorCode; // no specific Win32 code -> denied
    }

    /// <summary>
    /// Scrambles the file name and extension: first a random name, then "ZZZZZZZZ.ZZZ"
    /// (or a variant if that name is taken). Returns the final path.
    /// </summary>
    private static string ScrambleFileName(string filePath)
    {
        // on failure, the path reached so far is returned
        var currentPath = filePath;
        try
        {
            var dirPath = Path.GetDirectoryName(filePath);
            if (dirPath == null)
            {
                return filePath;
            }

            var extension = Path.GetExtension(filePath);
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
            var newFileName = GenerateRandomName(Math.Max(8, fileNameWithoutExtension.Length));
            var newExtension = GenerateRandomName(Math.Max(3, extension.Length > 0 ? extension.Length - 1 : 0));
            var randomName = newFileName + "." + newExtension;
            var intermediatePath = Path.Combine(dirPath, randomName);

            File.Move(filePath, intermediatePath);
            currentPath = intermediatePath;

            const string zzzName = "ZZZZZZZZ.ZZZ";
            var finalPath = Path.Combine(dirPath, zzzName);
            if (Path.Exists(finalPath))
            {
                finalPath = Path.Combine(dirPath, "ZZZZZZZZ_" + GenerateRandomName(4) + ".ZZZ");
            }

            File.Move(intermediatePath, finalPath);

            return finalPath;
        }
        catch (Exception ex)
        {
            ErrorHandler?.Invoke(ex, $"Failed to scramble filename: {filePath}");
            return currentPath;
        }
    }

    /// <summary>
    /// Scrambles the directory name: first a random name, then "ZZZZZZZZ"
    /// (or a variant if that name is taken). Returns the final path.
    /// </summary>
    private static string ScrambleDirectoryName(string directoryPath)
    {
        // on failure, the path reached so far is returned
        var currentPath = directoryPath;
        try
        {
            var dirPath = Directory.GetParent(directoryPath)?.FullName;
            if (dirPath == null)
            {
                return directoryPath;
            }

            var dirName = new DirectoryInfo(directoryPath).Name;
            var newDirName = GenerateRandomName(Math.Max(8, dirName.Length));
            var intermediatePath = Path.Combine(dirPath, newDirName);

            Directory.Move(directoryPath, intermediatePath);
            currentPath = intermediatePath;

            const string zzzName = "ZZZZZZZZ";
            var finalPath = Path.Combine(dirPath, zzzName);
            if (Path.Exists(finalPath))
            {
                finalPath = Path.Combine(dirPath, "ZZZZZZZZ_" + GenerateRandomName(4));
            }

            Directory.Move(intermediatePath, finalPath);

            return finalPath;
        }
        catch (Exception ex)
        {
            ErrorHandler?.Invoke(ex, $"Failed to scramble directory name: {directoryPath}");
            return currentPath;
        }
    }

    /// <summary>
    /// Overwrites all alternate data streams of a directory (no-op on file systems
    /// without stream support). Only called on Windows.
    /// </summary>
    private static void WipeAlternateDataStreams(string path, List<IFillMethod> fillMethods)
    {
        using var item = LinkFreeFile.Open(path, FileReadAttributes,
            FileShare.Read | FileShare.Write | FileShare.Delete, true, true);
        var buffer = new byte[DefaultBufferSize];

        WipeStreamsOf(item, fillMethods, buffer);
    }
}
