using System;
using System.Collections.Generic;
using System.IO;

namespace MelsaRa.SafeErase.Function.Core;

/// <summary>Traversal with a per-folder failure tolerance.</summary>
public sealed class DirectoryWalk
{
    public List<FileInfo> Files { get; } = new();

    public List<String> Directories { get; } = new();

    /// <summary>Link folder paths kept for reporting; they are not erased.</summary>
    public List<String> DirectoryLinks { get; } = new();

    /// <summary>Links the walk resolved and accounted for.</summary>
    public List<FollowedLink> FollowedLinks { get; } = new();

    /// <summary>Folders that could not be enumerated at all.</summary>
    public List<String> FailedFolders { get; } = new();

    private DirectoryWalk() { }

    /// <summary>
    /// The walk uses an explicit stack, so deep trees cannot overflow the call stack. The root
    /// itself is never added to Directories. Without followLinks, no link is followed and folder
    /// links are only reported.
    /// </summary>
    public static DirectoryWalk Run(String directoryPath, Boolean followLinks = false)
    {
        DirectoryWalk walk = new DirectoryWalk();
        LinkFollower? links = followLinks ? new LinkFollower(directoryPath) : null;
        // Each entry carries the list that receives its subfolders. That is either the walk's
        // Directories or a followed link's Directories, so folders found through a link stay under
        // that link.
        Stack<(String Path, List<String> Folders)> pending = new();
        pending.Push((directoryPath, walk.Directories));

        while (pending.Count > 0)
        {
            (String path, List<String> folders) = pending.Pop();

            try
            {
                DirectoryInfo info = new DirectoryInfo(FileSystemLinks.ExactPath(path));

                foreach (FileSystemInfo entry in info.EnumerateFileSystemInfos())
                {
                    Boolean isDirectory = (entry.Attributes & FileAttributes.Directory) != 0;
                    Boolean isLink = FileSystemLinks.IsLink(entry);

                    // Judged by the link's target, not its container, so a
                    // file link inside a directory is still followed.
                    if (isLink && links != null && links.TryFollow(entry, isDirectory, out FollowedLink? followed))
                    {
                        walk.FollowedLinks.Add(followed);
                        // A target that the walk already reaches is not pushed again, so no folder
                        // is enumerated twice.
                        if (followed.IsDirectory && !followed.TargetAlreadyIncluded)
                            pending.Push((followed.TargetPath, followed.Directories));
                        // Followed links go into neither Files nor Directories.
                        continue;
                    }

                    if (isDirectory && isLink)
                    {
                        walk.DirectoryLinks.Add(entry.FullName);
                        continue;
                    }

                    if (isDirectory)
                    {
                        folders.Add(entry.FullName);
                        // With link following, a folder seen before is listed but not entered
                        // again, which breaks cycles.
                        if (links == null || links.MarkVisited(entry.FullName))
                            pending.Push((entry.FullName, folders));
                        continue;
                    }

                    // Every non-directory entry from EnumerateFileSystemInfos is a FileInfo.
                    walk.Files.Add((FileInfo)entry);
                }
            }
            catch (Exception e)
            {
                // A failure ends only this folder's enumeration. The entries already collected
                // from it are kept.
                walk.FailedFolders.Add(path);
                SafeEraseCore.ErrorHandler?.Invoke(e, $"Failed to enumerate folder: {path}");
            }
        }

        return walk;
    }

    /// <summary>Decides and remembers which links a walk has followed.</summary>
    private sealed class LinkFollower
    {
        private readonly HashSet<String> _visitedFolders = new(StringComparer.Ordinal);
        private readonly HashSet<String> _followedFiles = new(StringComparer.Ordinal);
        private readonly List<String> _walkRoots = new();

        /// <summary>
        /// The root is both a walk root and a visited folder, so links back into it count as
        /// already included.
        /// </summary>
        public LinkFollower(String rootPath)
        {
            _walkRoots.Add(FileSystemLinks.GetRealPath(rootPath));
            MarkVisited(rootPath);
        }

        /// <summary>False when the folder is already being walked.</summary>
        public Boolean MarkVisited(String folder)
        {
            // When no identity can be read, the folder is still entered, but cycles through it go
            // undetected.
            if (!FileSystemLinks.TryGetIdentity(folder, out String identity))
                return true;

            return _visitedFolders.Add(identity);
        }

        public Boolean TryFollow(FileSystemInfo link, Boolean isDirectory, out FollowedLink followed)
        {
            followed = null;

            // Volume mount points are never followed.
            if (isDirectory && FileSystemLinks.IsVolumeMountPoint((DirectoryInfo)link))
                return false;

            if (!FileSystemLinks.TryResolveFinalTarget(link, out LinkTargetInfo target))
                return false;

            // A link whose final target is of another kind is not followed.
            if (target.IsDirectory != isDirectory)
                return false;

            // This check runs before the local and protected policy, so a link into the walk is
            // always recorded.
            if (IsInsideWalk(target.Path))
            {
                followed = new FollowedLink(link.FullName, target.Path, isDirectory, targetAlreadyIncluded: true);
                return true;
            }

            if (!LinkTargetPolicy.IsLocalPath(target.Path) || LinkTargetPolicy.IsProtected(target.Path))
                return false;

            Boolean alreadyIncluded;
            if (isDirectory)
            {
                // A target that contains the walk's root is refused.
                if (LinkTargetPolicy.IsSameOrBelow(_walkRoots[0], target.Path))
                    return false;

                // A second link to the same folder is recorded but not walked again.
                alreadyIncluded = !_visitedFolders.Add(target.Identity);
                if (!alreadyIncluded)
                    _walkRoots.Add(target.Path);
            }
            else
            {
                alreadyIncluded = !_followedFiles.Add(target.Identity);
            }

            followed = new FollowedLink(link.FullName, target.Path, isDirectory, alreadyIncluded);
            return true;
        }

        private Boolean IsInsideWalk(String path) =>
            _walkRoots.Exists(root => LinkTargetPolicy.IsSameOrBelow(path, root));
    }
}

/// <summary>A link the walk resolved and accounted for, kept for reporting.</summary>
public sealed class FollowedLink
{
    /// <summary>Directories discovered through the target; empty unless this is a target folder the walk descended into.</summary>
    public List<String> Directories { get; } = new();

    internal FollowedLink(String linkPath, String targetPath, Boolean isDirectory, Boolean targetAlreadyIncluded)
    {
        LinkPath = linkPath;
        TargetPath = targetPath;
        IsDirectory = isDirectory;
        TargetAlreadyIncluded = targetAlreadyIncluded;
    }

    public String LinkPath { get; }

    public String TargetPath { get; }

    public Boolean IsDirectory { get; }

    /// <summary>True when the walk would reach the target through its own enumeration anyway.</summary>
    public Boolean TargetAlreadyIncluded { get; }
}
