/*
 * Contracts for driving DISM. IDismHost handles work that needs no session, such as reading image
 * metadata, mounting, unmounting and remounting, and listing or cleaning mount points; it also
 * opens IDismImageSession objects. Each session services one online or offline image through
 * health checks, repair, drivers, packages and commit. Long-running calls take an optional
 * IProgress and CancellationToken, the same pair that DismNativeProgress adapts into a native
 * callback and cancel handle.
 */
using Microsoft.Win32.SafeHandles;
using MelsaRa.Shared.WinRE.Dism.Native;
using System.Threading;

namespace MelsaRa.Shared.WinRE.Dism;

public interface IDismHost : IDisposable
{
    IDismImageSession OpenOnlineSession(bool throwExceptionOnRebootRequired = false);

    IDismImageSession OpenOfflineSession(
        string imagePath,
        bool throwExceptionOnRebootRequired = false);

    /// <summary>
    /// The extra windowsDirectory and systemDrive line up with the optional string parameters of
    /// native DismOpenSession; the shorter overload leaves them out.
    /// </summary>
    IDismImageSession OpenOfflineSession(
        string imagePath,
        string windowsDirectory,
        string systemDrive,
        bool throwExceptionOnRebootRequired = false);

    IReadOnlyList<DismImageInfo> GetImageInfo(string imageFilePath);

    /// <summary>
    /// Picks the image inside the file by its index, while the next overload picks it by name, the
    /// two cases that native DismMountImage tells apart through DismImageIdentifier.
    /// </summary>
    void MountImage(
        string imageFilePath,
        string mountPath,
        int imageIndex,
        bool readOnly = false,
        DismMountImageOptions options = DismMountImageOptions.None,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    void MountImage(
        string imageFilePath,
        string mountPath,
        string imageName,
        bool readOnly = false,
        DismMountImageOptions options = DismMountImageOptions.None,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    void UnmountImage(
        string mountPath,
        bool commitChanges,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    void RemountImage(string mountPath);

    IReadOnlyList<DismMountedImageInfo> GetMountedImages();

    void CleanupMountpoints();

    /// <summary>
    /// Returns text, not null; its native counterpart NativeMethods.GetLastErrorMessage falls back
    /// to an empty string whenever no message can be read.
    /// </summary>
    string GetLastErrorMessage();
}

public interface IDismImageSession : IDisposable
{
    bool RebootRequired { get; }

    bool LastOperationRebootRequired { get; }

    DismImageHealthState CheckImageHealth(
        bool scanImage,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    void RestoreImageHealth(
        bool limitAccess = false,
        IEnumerable<string>? sourcePaths = null,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    IReadOnlyList<DismDriverPackage> GetDrivers(bool allDrivers = false);

    void AddDriver(string driverPath, bool forceUnsigned = false);

    IReadOnlyList<DismPackage> GetPackages();

    /// <summary>
    /// extended chooses between the plain and extended package-info queries, which NativeMethods
    /// exposes as DismGetPackageInfo and DismGetPackageInfoEx.
    /// </summary>
    DismPackageInfo GetPackageInfoByName(string packageName, bool extended = false);

    DismPackageInfo GetPackageInfoByPath(string packagePath, bool extended = false);

    void AddPackage(
        string packagePath,
        bool ignoreCheck = false,
        bool preventPending = false,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    void RemovePackageByName(
        string packageName,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    void RemovePackageByPath(
        string packagePath,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    void CommitImage(
        bool discardChanges = false,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
