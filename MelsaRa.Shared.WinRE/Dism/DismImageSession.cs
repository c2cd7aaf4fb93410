using MelsaRa.Shared.WinRE.Dism.Internal;
using MelsaRa.Shared.WinRE.Dism.Native;

namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Represents a DISM API image session opened for an offline Windows image or for the online operating system.
/// </summary>
/// <remarks>
/// A session exposes the image health, driver and package-changing operations used for offline and online image servicing.
/// Changes performed through a session only take effect in the image once the session is committed; image health,
/// driver and package queries can be performed at any time.
/// Where reboot is required by an operation, <see cref="RebootRequired"/> will be set to <see langword="true"/>,
/// unless <c>throwExceptionOnRebootRequired</c> was set (in which case a <see cref="DismRebootRequiredException"/>
/// is thrown instead).
/// </remarks>
public sealed class DismImageSession : IDismImageSession
{
    private readonly DismHost _host;
    private IntPtr _session;
    private readonly string? _openPath;
    private readonly string? _windowsDirectory;
    private readonly string? _systemDrive;
    private readonly string? _imagePath;
    private readonly bool _throwOnRebootRequired;
    private bool _disposed;

    internal DismImageSession(
        DismHost host,
        IntPtr session,
        string? openPath,
        string? windowsDirectory,
        string? systemDrive,
        string? imagePath,
        bool throwOnRebootRequired)
    {
        _host = host;
        _session = session;
        _openPath = openPath;
        _windowsDirectory = windowsDirectory;
        _systemDrive = systemDrive;
        _imagePath = imagePath;
        _throwOnRebootRequired = throwOnRebootRequired;
    }

    /// <summary>
    /// Gets a value indicating whether the reboot flag is set.
    /// </summary>
    public bool RebootRequired { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the last completed operation requires a reboot.
    /// </summary>
    public bool LastOperationRebootRequired { get; private set; }

    /// <summary>
    /// Commits all changes to the image and optionally discards them.
    /// </summary>
    /// <param name="discardChanges">
    /// if set to <see langword="true"/> image mounts cannot be saved and all image changes are discarded.
    /// </param>
    /// <param name="progress">A progress reporter that receives the percentage completion of the commit operation.</param>
    /// <param name="cancellationToken">A token that aborts the operation when it is triggered.</param>
    /// <exception cref="ObjectDisposedException">Thrown when the session has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when the commit operation failed.</exception>
    /// <exception cref="DismRebootRequiredException">
    /// Thrown when the operation completes successfully but requires a reboot
    /// and <c>throwExceptionOnRebootRequired</c> was set to <see langword="true"/> when the session was opened.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    /// Thrown when <paramref name="cancellationToken"/> is canceled before or during the commit operation.
    /// </exception>
    public void CommitImage(
        bool discardChanges = false,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        LastOperationRebootRequired = false;

        var options = discardChanges ? 1u : 0u;

        using var nativeProgress = new DismNativeProgress(progress, cancellationToken);
        var hr = NativeMethods.DismCommitImage(
            _session,
            options,
            nativeProgress.CancelEvent,
            nativeProgress.Callback,
            context: IntPtr.Zero);
        GC.KeepAlive(nativeProgress);

        HandleServicingResult(hr, nameof(CommitImage), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Checks an image for corruption and returns its repair state.
    /// </summary>
    /// <param name="scanImage">
    /// if set to <see langword="true"/> the image will be scanned to determine whether to return
    /// <see cref="DismImageHealthState.Repairable"/> or <see cref="DismImageHealthState.NonRepairable"/>.
    /// </param>
    /// <param name="progress">A progress reporter that receives the percentage completion of the health check.</param>
    /// <param name="cancellationToken">A token that aborts the operation when it is triggered.</param>
    /// <returns>The state of the image.</returns>
    /// <exception cref="ObjectDisposedException">Thrown when the session has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when the image health check failed.</exception>
    /// <exception cref="DismRebootRequiredException">
    /// Thrown when the operation completes successfully but requires a reboot
    /// and <c>throwExceptionOnRebootRequired</c> was set to <see langword="true"/> when the session was opened.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    /// Thrown when <paramref name="cancellationToken"/> is canceled before or during the health check.
    /// </exception>
    public DismImageHealthState CheckImageHealth(
        bool scanImage,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        LastOperationRebootRequired = false;

        using var nativeProgress = new DismNativeProgress(progress, cancellationToken);
        var hr = NativeMethods.DismCheckImageHealth(
            _session,
            scanImage,
            nativeProgress.CancelEvent,
            nativeProgress.Callback,
            context: IntPtr.Zero,
            out var imageHealth);
        GC.KeepAlive(nativeProgress);

        HandleServicingResult(hr, nameof(CheckImageHealth), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        return imageHealth;
    }

    /// <summary>
    /// Scans an image for component store corruption and attempts to repair detected corruption using the
    /// source file safe set of corruption definitions.
    /// </summary>
    /// <param name="limitAccess">
    /// if set to <see langword="true"/> the operation will not contact Windows Update for repair content, which improves performance.
    /// </param>
    /// <param name="sourcePaths">
    /// One or more locations containing source files used to repair any corruption detected in the image.
    /// If <see langword="null"/> or empty, the default repair source locations are used (this value can be set by Group Policy).
    /// </param>
    /// <param name="progress">A progress reporter that receives the percentage completion of the restore operation.</param>
    /// <param name="cancellationToken">A token that aborts the operation when it is triggered.</param>
    /// <exception cref="ObjectDisposedException">Thrown when the session has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when the image health restore operation failed.</exception>
    /// <exception cref="DismRebootRequiredException">
    /// Thrown when the operation completes successfully but requires a reboot
    /// and <c>throwExceptionOnRebootRequired</c> was set to <see langword="true"/> when the session was opened.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    /// Thrown when <paramref name="cancellationToken"/> is canceled before or during the restore operation.
    /// </exception>
    public void RestoreImageHealth(
        bool limitAccess = false,
        IEnumerable<string>? sourcePaths = null,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        LastOperationRebootRequired = false;

        var sources = sourcePaths?.ToArray() ?? Array.Empty<string>();

        using var nativeProgress = new DismNativeProgress(progress, cancellationToken);
        var hr = NativeMethods.DismRestoreImageHealth(
            _session,
            sources.Length == 0 ? null : sources,
            (uint)sources.Length,
            limitAccess,
            nativeProgress.CancelEvent,
            nativeProgress.Callback,
            context: IntPtr.Zero);
        GC.KeepAlive(nativeProgress);

        HandleServicingResult(hr, nameof(RestoreImageHealth), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Gets information about all of the driver packages in a servicing image.
    /// </summary>
    /// <param name="allDrivers">
    /// if set to <see langword="true"/> information is returned for all drivers, including default drivers installed with the operating system;
    /// otherwise, only drivers that have been added to the image are returned.
    /// </param>
    /// <returns>Information about every driver in the image.</returns>
    /// <exception cref="ObjectDisposedException">Thrown when the session has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when driver information could not be retrieved.</exception>
    public IReadOnlyList<DismDriverPackage> GetDrivers(bool allDrivers = false)
    {
        ThrowIfDisposed();

        return DismInterop.Invoke(
            nameof(GetDrivers),
            () => DismMarshaling.GetDrivers(_session, allDrivers));
    }

    /// <summary>
    /// Adds a driver to an image.
    /// </summary>
    /// <param name="driverPath">The path to the driver to add (including the .inf file name).</param>
    /// <param name="forceUnsigned">
    /// if set to <see langword="true"/> the driver installer is forced to install unsigned drivers; otherwise, unsigned drivers will not be installed.
    /// </param>
    /// <exception cref="ObjectDisposedException">Thrown when the session has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when the driver could not be added.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="driverPath"/> is <see langword="null"/>, empty, or whitespace.</exception>
    public void AddDriver(string driverPath, bool forceUnsigned = false)
    {
        ThrowIfDisposed();

        DismInterop.Invoke(nameof(AddDriver), () =>
        {
            NativeMethods.ThrowIfFailed(
                NativeMethods.DismAddDriver(_session, driverPath, forceUnsigned),
                nameof(AddDriver));
        });
    }

    /// <summary>
    /// Gets information about all of the packages in a Windows image.
    /// </summary>
    /// <returns>Information about every package in the image.</returns>
    /// <exception cref="ObjectDisposedException">Thrown when the session has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when package information could not be retrieved.</exception>
    public IReadOnlyList<DismPackage> GetPackages()
    {
        ThrowIfDisposed();

        return DismInterop.Invoke(
            nameof(GetPackages),
            () => DismMarshaling.GetPackages(_session));
    }

    /// <summary>
    /// Gets information about a package in an image.
    /// </summary>
    /// <param name="packageName">The name of the package to get information about.</param>
    /// <param name="extended">if set to <see langword="true"/> extended information is returned regarding the package.</param>
    /// <returns>Information about the specified package.</returns>
    /// <exception cref="ObjectDisposedException">Thrown when the session has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when package information could not be retrieved.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="packageName"/> is <see langword="null"/>, empty, or whitespace.</exception>
    public DismPackageInfo GetPackageInfoByName(string packageName, bool extended = false)
    {
        ThrowIfDisposed();

        return DismInterop.Invoke(nameof(GetPackageInfoByName), () =>
            DismMarshaling.GetPackageInfo(_session, packageName, DismPackageIdentifier.Name, extended));
    }

    /// <summary>
    /// Gets information about a package in an image.
    /// </summary>
    /// <param name="packagePath">The full or relative path to a .cab file bundling the package to get information about.</param>
    /// <param name="extended">if set to <see langword="true"/> extended information is returned regarding the package.</param>
    /// <returns>Information about the package bundled in the specified .cab file.</returns>
    /// <exception cref="ObjectDisposedException">Thrown when the session has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when package information could not be retrieved.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="packagePath"/> is <see langword="null"/>, empty, or whitespace.</exception>
    public DismPackageInfo GetPackageInfoByPath(string packagePath, bool extended = false)
    {
        ThrowIfDisposed();

        return DismInterop.Invoke(nameof(GetPackageInfoByPath), () =>
            DismMarshaling.GetPackageInfo(_session, packagePath, DismPackageIdentifier.Path, extended));
    }

    /// <summary>
    /// Installs a package in an image.
    /// </summary>
    /// <param name="packagePath">The full or relative path to a .cab file containing the package.</param>
    /// <param name="ignoreCheck">
    /// if set to <see langword="true"/> applicability checks are skipped. Most packages will not be added and will fail during processing when this is set.
    /// </param>
    /// <param name="preventPending">
    /// if set to <see langword="true"/> the package will not be installed if the system has pending operations that require a reboot.
    /// </param>
    /// <param name="progress">A progress reporter that receives the percentage completion of the add operation.</param>
    /// <param name="cancellationToken">A token that aborts the operation when it is triggered.</param>
    /// <exception cref="ObjectDisposedException">Thrown when the session has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when the package could not be added.</exception>
    /// <exception cref="DismRebootRequiredException">
    /// Thrown when the operation completes successfully but requires a reboot
    /// and <c>throwExceptionOnRebootRequired</c> was set to <see langword="true"/> when the session was opened.
    /// </exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="packagePath"/> is <see langword="null"/>, empty, or whitespace.</exception>
    /// <exception cref="OperationCanceledException">
    /// Thrown when <paramref name="cancellationToken"/> is canceled before or during the add operation.
    /// </exception>
    public void AddPackage(
        string packagePath,
        bool ignoreCheck = false,
        bool preventPending = false,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        LastOperationRebootRequired = false;

        using var nativeProgress = new DismNativeProgress(progress, cancellationToken);
        var hr = NativeMethods.DismAddPackage(
            _session,
            packagePath,
            ignoreCheck,
            preventPending,
            nativeProgress.CancelEvent,
            nativeProgress.Callback,
            context: IntPtr.Zero);
        GC.KeepAlive(nativeProgress);

        HandleServicingResult(hr, nameof(AddPackage), cancellationToken);
        ReloadIfRequired(hr);
    }

    /// <summary>
    /// Uninstalls a package from an image.
    /// </summary>
    /// <param name="packageName">The name of the package to remove.</param>
    /// <param name="progress">A progress reporter that receives the percentage completion of the remove operation.</param>
    /// <param name="cancellationToken">A token that aborts the operation when it is triggered.</param>
    /// <exception cref="ObjectDisposedException">Thrown when the session has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when the package could not be removed.</exception>
    /// <exception cref="DismRebootRequiredException">
    /// Thrown when the operation completes successfully but requires a reboot
    /// and <c>throwExceptionOnRebootRequired</c> was set to <see langword="true"/> when the session was opened.
    /// </exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="packageName"/> is <see langword="null"/>, empty, or whitespace.</exception>
    /// <exception cref="OperationCanceledException">
    /// Thrown when <paramref name="cancellationToken"/> is canceled before or during the remove operation.
    /// </exception>
    public void RemovePackageByName(
        string packageName,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
	    => RemovePackage(packageName, DismPackageIdentifier.Name, progress, cancellationToken);

    /// <summary>
    /// Uninstalls a package from an image.
    /// </summary>
    /// <param name="packagePath">The full or relative path to a .cab file bundling the package to remove.</param>
    /// <param name="progress">A progress reporter that receives the percentage completion of the remove operation.</param>
    /// <param name="cancellationToken">A token that aborts the operation when it is triggered.</param>
    /// <exception cref="ObjectDisposedException">Thrown when the session has been disposed.</exception>
    /// <exception cref="DismOperationException">Thrown when the package could not be removed.</exception>
    /// <exception cref="DismRebootRequiredException">
    /// Thrown when the operation completes successfully but requires a reboot
    /// and <c>throwExceptionOnRebootRequired</c> was set to <see langword="true"/> when the session was opened.
    /// </exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="packagePath"/> is <see langword="null"/>, empty, or whitespace.</exception>
    /// <exception cref="OperationCanceledException">
    /// Thrown when <paramref name="cancellationToken"/> is canceled before or during the remove operation.
    /// </exception>
    public void RemovePackageByPath(
        string packagePath,
        IProgress<DismProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
	    => RemovePackage(packagePath, DismPackageIdentifier.Path, progress, cancellationToken);

	private void RemovePackage(
		string identifier,
		DismPackageIdentifier kind,
		IProgress<DismProgressInfo>? progress,
		CancellationToken cancellationToken)
	{
		ThrowIfDisposed();
		LastOperationRebootRequired = false;

		using var nativeProgress = new DismNativeProgress(progress, cancellationToken);
		var hr = NativeMethods.DismRemovePackage(
			_session,
			identifier,
			kind,
			nativeProgress.CancelEvent,
			nativeProgress.Callback,
			context: IntPtr.Zero);
		GC.KeepAlive(nativeProgress);

		HandleServicingResult(hr, nameof(RemovePackage), cancellationToken);
		ReloadIfRequired(hr);
	}

    private void ReloadIfRequired(int hr)
    {
        if (hr != NativeMethods.DISMAPI_S_RELOAD_IMAGE_SESSION_REQUIRED)
        {
            return;
        }

        // DismAddPackage/DismRemovePackage indicate via DISMAPI_S_RELOAD_IMAGE_SESSION_REQUIRED that the
        // servicing session must be closed and reopened for the change to take effect.
        NativeMethods.DismCloseSession(_session);

        var reopenHr = NativeMethods.DismOpenSession(
            _openPath,
            _windowsDirectory,
            _systemDrive,
            out var newSession);

        if (NativeMethods.Failed(reopenHr))
        {
            _session = IntPtr.Zero;
            _disposed = true;
            _host.Unregister(this);

            throw new DismSessionException(
                $"Failed to reload the DISM session for '{_imagePath ?? "the online operating system"}'.",
                _imagePath,
                DismNativeException.FromHResult(reopenHr, "ReloadSession"));
        }

        _session = newSession;
    }

    private void HandleServicingResult(int hr, string operation, CancellationToken cancellationToken)
    {
        if (NativeMethods.IsRebootRequired(hr))
        {
            RebootRequired = true;
            LastOperationRebootRequired = true;

            if (_throwOnRebootRequired)
            {
                throw new DismRebootRequiredException(
                    $"The operation '{operation}' on '{_imagePath ?? "the online operating system"}' " +
                    "requires a reboot to complete.");
            }

            return;
        }

        if (NativeMethods.Failed(hr))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            throw new DismOperationException(
                $"The DISM operation '{operation}' failed.",
                operation,
                DismNativeException.FromHResult(hr, operation));
        }
    }

    /// <summary>
    /// Closes the session.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try
        {
            NativeMethods.DismCloseSession(_session);
        }
        catch
        {
            // Best-effort cleanup.
        }
        finally
        {
            _host.Unregister(this);
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(DismImageSession), $"The DISM session for '{_imagePath ?? "the online operating system"}' has been closed.");
        }
    }
}
