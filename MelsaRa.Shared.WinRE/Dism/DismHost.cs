using MelsaRa.Shared.WinRE.Dism.Internal;
using MelsaRa.Shared.WinRE.Dism.Native;

namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Manages the Windows Deployment Image Servicing and Management (DISM) API host lifetime and provides
/// factories for opening image sessions and for image/mountpoint state queries.
/// </summary>
/// <remarks>
/// <para>
/// A host must be initialized before any session can be opened; only one host may be active per process.
/// The DISM API requires an elevated, Windows host with the DISM Deployment API feature installed.
/// </para>
/// <para>
/// All state-changing image operations are performed through a session opened with
/// <see cref="OpenOfflineSession(string, bool)"/> or <see cref="OpenOnlineSession(bool)"/>.
/// </para>
/// </remarks>
public sealed class DismHost : IDismHost
{
    private const string OnlineImagePath = @"DISM_{53BFAE52-B167-4E2F-A258-0A37B57FF845}";

    private bool _disposed;
    private readonly object _syncRoot = new();
    private readonly HashSet<DismImageSession> _sessions = [];

    /// <summary>
    /// Initializes the DISM API host for the current process.
    /// </summary>
    /// <param name="logLevel">The development log level to apply while the host is active.</param>
    /// <param name="logFilePath">An optional development log file path to use while the host is active.</param>
    /// <param name="scratchDirectory">An optional scratch directory to use for the duration of the host; can be <see langword="null"/>.</param>
    /// <exception cref="DismInitializationException">Thrown when DISM API initialization fails.</exception>
    public DismHost(
        DismLogLevel logLevel = DismLogLevel.LogErrors,
        string? logFilePath = null,
        string? scratchDirectory = null)
    {
        var hr = NativeMethods.DismInitialize(logLevel, logFilePath, scratchDirectory);
        if (NativeMethods.Failed(hr))
        {
            throw new DismInitializationException(
                "Failed to initialize the DISM API. Only one DISM host may be active per process, and the API requires an elevated, Windows host.",
                DismNativeException.FromHResult(hr, "Initialize"));
        }
    }

    /// <summary>
    /// Opens a DISM session for the online operating system.
    /// </summary>
    /// <param name="throwExceptionOnRebootRequired">
    /// if set to <see langword="true"/> a <see cref="DismRebootRequiredException"/> is thrown when an
    /// operation completes successfully but requires a reboot.
    /// </param>
    /// <returns>A session that exposes online image servicing operations and image health APIs.</returns>
    /// <exception cref="ObjectDisposedException">Thrown when the host has been disposed.</exception>
    /// <exception cref="DismSessionException">Thrown when the session could not be opened.</exception>
    public IDismImageSession OpenOnlineSession(bool throwExceptionOnRebootRequired = false)
        => OpenSession(OnlineImagePath, null, null, throwExceptionOnRebootRequired, imagePath: null);

    /// <summary>
    /// Opens a DISM session for an offline Windows image.
    /// </summary>
    /// <param name="imagePath">The path to the mounted Windows image directory.</param>
    /// <param name="throwExceptionOnRebootRequired">
    /// if set to <see langword="true"/> a <see cref="DismRebootRequiredException"/> is thrown when an
    /// operation completes successfully but requires a reboot.
    /// </param>
    /// <returns>A session that exposes offline image servicing operations and image health APIs.</returns>
    /// <exception cref="ObjectDisposedException">Thrown when the host has been disposed.</exception>
    /// <exception cref="DismSessionException">Thrown when the session could not be opened.</exception>
    public IDismImageSession OpenOfflineSession(string imagePath, bool throwExceptionOnRebootRequired = false)
        => OpenSession(imagePath, null, null, throwExceptionOnRebootRequired, imagePath: imagePath);

    /// <summary>
    /// Opens a DISM session for an offline Windows image with explicit servicing paths.
    /// </summary>
    /// <param name="imagePath">The path to the mounted Windows image directory.</param>
    /// <param name="windowsDirectory">
    /// The path to the offline Windows directory (for example <c>\\Image\\Windows</c>).
    /// </param>
    /// <param name="systemDrive">The path to the offline system drive (for example <c>\\Image</c>).</param>
    /// <param name="throwExceptionOnRebootRequired">
    /// if set to <see langword="true"/> a <see cref="DismRebootRequiredException"/> is thrown when an
    /// operation completes successfully but requires a reboot.
    /// </param>
    /// <returns>A session that exposes offline image servicing operations and image health APIs.</returns>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="windowsDirectory"/> or <paramref name="systemDrive"/> is <see langword="null"/>, empty, or whitespace,
    /// or when <paramref name="windowsDirectory"/> is not a subdirectory of <paramref name="imagePath"/>.
    /// </exception>
    /// <exception cref="ObjectDisposedException">Thrown when the host has been disposed.</exception>
    /// <exception cref="DismSessionException">Thrown when the session could not be opened.</exception>
    public IDismImageSession OpenOfflineSession(
        string imagePath,
        string windowsDirectory,
        string systemDrive,
        bool throwExceptionOnRebootRequired = false)
        => OpenSession(imagePath, windowsDirectory, systemDrive, throwExceptionOnRebootRequired, imagePath: imagePath);

    /// <summary>
    /// Gets information about every Windows image contained in a WIM or FFU image file.
    /// </summary>
    /// <param name="imageFilePath">The path to an image file that contains one or more servicing images.</param>
    /// <returns>Information about every image contained in the file.</returns>
    /// <exception cref="ObjectDisposedException">Thrown when the host has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when image information could not be retrieved.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="imageFilePath"/> is <see langword="null"/>, empty, or whitespace.</exception>
    public IReadOnlyList<DismImageInfo> GetImageInfo(string imageFilePath)
    {
        ThrowIfDisposed();

        return DismInterop.Invoke(
            nameof(GetImageInfo),
            () => DismMarshaling.GetImageInfo(imageFilePath));
    }

    /// <summary>
    /// Mounts an image from a WIM or FFU file to a mountpoint directory using the image's one-based index.
    /// </summary>
    /// <remarks>
    /// If the parent directory of <paramref name="mountPath"/> does not exist, it is created.
    /// If a mount is associated with the target directory and no existing mount is present at that directory,
    /// use <see cref="CleanupMountpoints"/> to clear the mount point.
    /// </remarks>
    /// <param name="imageFilePath">The path to the image file to mount.</param>
    /// <param name="mountPath">The path of the directory to use as the mount point.</param>
    /// <param name="imageIndex">The one-based index of the image to mount within the specified image file.</param>
    /// <param name="readOnly">if set to <see langword="true"/> the image is mounted read-only.</param>
    /// <param name="options">The mount options to apply.</param>
    /// <param name="progress">A progress reporter that receives the percentage completion for the mount operation.</param>
    /// <param name="cancellationToken">A token that aborts the operation when it is triggered.</param>
    /// <exception cref="ObjectDisposedException">Thrown when the host has been disposed.</exception>
    /// <exception cref="DismMountException">Thrown when the image could not be mounted.</exception>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="imageFilePath"/> or <paramref name="mountPath"/> is <see langword="null"/>, empty, or whitespace.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    /// Thrown when <paramref name="cancellationToken"/> is canceled before or during the mount operation.
    /// </exception>
    public void MountImage(
        string imageFilePath,
        string mountPath,
        int imageIndex,
        bool readOnly = false,
        DismMountImageOptions options = DismMountImageOptions.None,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var mountOptions = MountFlags(readOnly, options);

        using var nativeProgress = new DismNativeProgress(progress, cancellationToken);
        var hr = NativeMethods.DismMountImage(
            imageFilePath,
            mountPath,
            (uint)imageIndex,
            imageName: null,
            imageIdentifier: DismImageIdentifier.ImageIndex,
            mountOptions,
            nativeProgress.CancelEvent,
            nativeProgress.Callback,
            context: IntPtr.Zero);
        GC.KeepAlive(nativeProgress);

        HandleMountResult(hr, imageFilePath, mountPath, cancellationToken);
    }

    /// <summary>
    /// Mounts an image from a WIM or FFU file to a mountpoint directory using the image's name.
    /// </summary>
    /// <remarks>
    /// If the parent directory of <paramref name="mountPath"/> does not exist, it is created.
    /// If a mount is associated with the target directory and no existing mount is present at that directory,
    /// use <see cref="CleanupMountpoints"/> to clear the mount point.
    /// </remarks>
    /// <param name="imageFilePath">The path to the image file to mount.</param>
    /// <param name="mountPath">The path of the directory to use as the mount point.</param>
    /// <param name="imageName">The name of the image to mount within the specified image file.</param>
    /// <param name="readOnly">if set to <see langword="true"/> the image is mounted read-only.</param>
    /// <param name="options">The mount options to apply.</param>
    /// <param name="progress">A progress reporter that receives the percentage completion for the mount operation.</param>
    /// <param name="cancellationToken">A token that aborts the operation when it is triggered.</param>
    /// <exception cref="ObjectDisposedException">Thrown when the host has been disposed.</exception>
    /// <exception cref="DismMountException">Thrown when the image could not be mounted.</exception>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="imageFilePath"/>, <paramref name="mountPath"/>, or <paramref name="imageName"/> is <see langword="null"/>, empty, or whitespace.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    /// Thrown when <paramref name="cancellationToken"/> is canceled before or during the mount operation.
    /// </exception>
    public void MountImage(
        string imageFilePath,
        string mountPath,
        string imageName,
        bool readOnly = false,
        DismMountImageOptions options = DismMountImageOptions.None,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var mountOptions = MountFlags(readOnly, options);

        using var nativeProgress = new DismNativeProgress(progress, cancellationToken);
        var hr = NativeMethods.DismMountImage(
            imageFilePath,
            mountPath,
            imageIndex: 0,
            imageName,
            imageIdentifier: DismImageIdentifier.ImageName,
            mountOptions,
            nativeProgress.CancelEvent,
            nativeProgress.Callback,
            context: IntPtr.Zero);
        GC.KeepAlive(nativeProgress);

        HandleMountResult(hr, imageFilePath, mountPath, cancellationToken);
    }

    /// <summary>
    /// Unmounts a mounted image, either committing changes to the image's WIM or discarding them.
    /// </summary>
    /// <remarks>
    /// If a mount is associated with the specified directory but no mounted image exists at that directory,
    /// use <see cref="CleanupMountpoints"/> to clear the mount point.
    /// </remarks>
    /// <param name="mountPath">The path to the directory the image is mounted to.</param>
    /// <param name="commitChanges">
    /// if set to <see langword="true"/> changes are committed to the image's WIM file; otherwise, the changes are discarded.
    /// </param>
    /// <param name="progress">A progress reporter that receives the percentage completion for the unmount operation.</param>
    /// <param name="cancellationToken">A token that aborts the operation when it is triggered.</param>
    /// <exception cref="ObjectDisposedException">Thrown when the host has been disposed.</exception>
    /// <exception cref="DismUnmountException">Thrown when the image could not be unmounted.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="mountPath"/> is <see langword="null"/>, empty, or whitespace.</exception>
    /// <exception cref="OperationCanceledException">
    /// Thrown when <paramref name="cancellationToken"/> is canceled before or during the unmount operation.
    /// </exception>
    public void UnmountImage(
        string mountPath,
        bool commitChanges,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var options = commitChanges ? 0u : 1u;

        using var nativeProgress = new DismNativeProgress(progress, cancellationToken);
        var hr = NativeMethods.DismUnmountImage(
            mountPath,
            options,
            nativeProgress.CancelEvent,
            nativeProgress.Callback,
            context: IntPtr.Zero);
        GC.KeepAlive(nativeProgress);

        if (NativeMethods.Failed(hr) && !NativeMethods.IsRebootRequired(hr))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            throw new DismUnmountException(
                $"Failed to unmount the image at '{mountPath}' ({(commitChanges ? "commit" : "discard")}).",
                mountPath,
                DismNativeException.FromHResult(hr, "UnmountImage"));
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Reloads the state of a mounted Windows image.
    /// </summary>
    /// <remarks>
    /// This function can be called by an application or service that has become unresponsive or shut down unexpectedly.
    /// </remarks>
    /// <param name="mountPath">The path to the directory of the mounted image, or the disk drive where the image is mounted.</param>
    /// <exception cref="ObjectDisposedException">Thrown when the host has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when the mounted image could not be remounted.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="mountPath"/> is <see langword="null"/>, empty, or whitespace.</exception>
    public void RemountImage(string mountPath)
    {
        ThrowIfDisposed();

        DismInterop.Invoke(nameof(RemountImage), () =>
        {
            NativeMethods.ThrowIfFailed(NativeMethods.DismRemountImage(mountPath), nameof(RemountImage));
        });
    }

    /// <summary>
    /// Gets information about all mounted Windows images (either online or offline) on the current computer.
    /// </summary>
    /// <remarks>
    /// Requires administrator privileges.
    /// </remarks>
    /// <returns>Information about every mounted image on the computer.</returns>
    /// <exception cref="ObjectDisposedException">Thrown when the host has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when mounted image information could not be retrieved.</exception>
    public IReadOnlyList<DismMountedImageInfo> GetMountedImages()
    {
        ThrowIfDisposed();

        return DismInterop.Invoke(nameof(GetMountedImages), DismMarshaling.GetMountedImages);
    }

    /// <summary>
    /// Removes mount points that do not have an associated mounted image.
    /// </summary>
    /// <remarks>
    /// Requires administrator privileges.
    /// </remarks>
    /// <exception cref="ObjectDisposedException">Thrown when the host has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when the mountpoints could not be cleaned up.</exception>
    public void CleanupMountpoints()
    {
        ThrowIfDisposed();

        DismInterop.Invoke(nameof(CleanupMountpoints), () =>
        {
            NativeMethods.ThrowIfFailed(NativeMethods.DismCleanupMountpoints(), nameof(CleanupMountpoints));
        });
    }

    /// <summary>
    /// Gets the DISM API's internal operation message for the last operation performed in the current thread.
    /// </summary>
    /// <returns>A message describing the DISM API's internal operation if available; otherwise, an empty string.</returns>
    /// <exception cref="ObjectDisposedException">Thrown when the host has been disposed.</exception>
    public string GetLastErrorMessage()
    {
        ThrowIfDisposed();
        return NativeMethods.GetLastErrorMessage();
    }

    /// <summary>
    /// Releases the DISM API host.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        DismImageSession[] sessionsToClose;
        lock (_syncRoot)
        {
            sessionsToClose = [.. _sessions];
        }

        foreach (var session in sessionsToClose)
        {
            try
            {
                session.Dispose();
            }
            catch
            {
                // Best-effort cleanup during host shutdown.
            }
        }

        try
        {
            NativeMethods.DismShutdown();
        }
        catch
        {
            // Best-effort cleanup during host shutdown.
        }
    }

    internal void Unregister(DismImageSession session)
    {
        lock (_syncRoot)
        {
            _sessions.Remove(session);
        }
    }

    private IDismImageSession OpenSession(
        string path,
        string? windowsDirectory,
        string? systemDrive,
        bool throwExceptionOnRebootRequired,
        string? imagePath)
    {
        ThrowIfDisposed();

        var hr = NativeMethods.DismOpenSession(path, windowsDirectory, systemDrive, out var session);
        if (NativeMethods.Failed(hr))
        {
            throw new DismSessionException(
                $"Failed to open a DISM session for '{imagePath ?? "the online operating system"}'.",
                imagePath,
                DismNativeException.FromHResult(hr, nameof(OpenSession)));
        }

        var sessionWrapper = new DismImageSession(this, session, path, windowsDirectory, systemDrive, imagePath, throwExceptionOnRebootRequired);

        lock (_syncRoot)
        {
            _sessions.Add(sessionWrapper);
        }

        return sessionWrapper;
    }

    private static uint MountFlags(bool readOnly, DismMountImageOptions options)
    {
        var flags = readOnly ? 1u : 0u;
        flags |= (uint)options;
        return flags;
    }

    private static void HandleMountResult(int hr, string imageFilePath, string mountPath, CancellationToken cancellationToken)
    {
        if (NativeMethods.Failed(hr) && !NativeMethods.IsRebootRequired(hr))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            throw new DismMountException(
                $"Failed to mount image '{imageFilePath}' at '{mountPath}'.",
                imageFilePath,
                mountPath,
                DismNativeException.FromHResult(hr, nameof(MountImage)));
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(DismHost));
        }
    }
}
