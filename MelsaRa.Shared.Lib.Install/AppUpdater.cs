using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
#nullable enable
namespace MelsaRa.Shared.Lib.Install;
/// <summary>
/// What a product hands over so it can participate in the automatic update.
/// </summary>
/// <remarks>
/// <para>
/// The updater takes from here everything that only the product knows - which version is
/// running, where the binary lives, where the update feed lives, how the product stores
/// settings and whether an update may be checked at all.
/// </para>
/// </remarks>
public sealed class AppUpdateContext
{
    /// <summary>The product's permanent GUID - the name of its feed folder. Mandatory.</summary>
    public required Guid ProductId { get; init; }
    /// <summary>The settings group holding the persistent update state (<c>UpdateCheckEnabled</c>, <c>LastUpdateCheckUtc</c>, <c>UpdateAvailableVersion</c>). Mandatory.</summary>
    public required IUpdateSettings Settings { get; init; }
    /// <summary>Writes the settings to disk after a state change. Optional; no persistence call happens without it.</summary>
    public Action? PersistSettings { get; init; }
    /// <summary>
    /// Directory the package is staged in. Mandatory - the product names its own scratch
    /// space.
    /// </summary>
    public required string StagingDirectory { get; init; }
    /// <summary>The released version of the running EXE. Optional; read from the EXE's file version information.</summary>
    public Version? InstalledVersion { get; init; }
    /// <summary>Full path of the running EXE. Optional; the product's executable path otherwise.</summary>
    public string? ExecutablePath { get; init; }
    /// <summary>
    /// Whether the EXE can exchange itself. Optional; determined from the EXE otherwise
    /// (<see cref="AppUpdater.IsSingleFileDeployment"/>).
    /// </summary>
    public bool? CanSelfUpdate { get; init; }
    /// <summary>How long a check counts as news. Optional; <see cref="AppUpdater.DefaultCheckInterval"/>.</summary>
    public TimeSpan? CheckInterval { get; init; }
    /// <summary>The update feed base. Optional; the feed client's default otherwise.</summary>
    public Uri? DownloadBaseUri { get; init; }
    /// <summary>The client downloads share. Optional.</summary>
    public HttpClient? HttpClient { get; init; }
    /// <summary>Whether an update check still makes sense (offline mode, no network workspace ...). Optional; always allowed.</summary>
    public Func<bool> UpdatesSuppressed { get; init; } = () => false;
}
/// <summary>
/// Keeps a product current: it fetches the product's feed manifest at most once per interval,
/// stores the result, downloads a published package and hands the exchange over to an
/// external helper.
/// </summary>
public sealed class AppUpdater
{
    /// <summary>Environment variable pointing the release feed at a staging (or any other) directory.</summary>
    public const string FeedOverrideEnvironmentVariable = "OO_UPDATE_FEED";

	/// <summary>How long a check counts as news before the automatic one may repeat.</summary>
	public static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromHours(24);

	/// <summary>Upper bound for the automatic check on a start.</summary>
	public static readonly TimeSpan StartupCheckTimeout = TimeSpan.FromSeconds(15);

	private readonly AppUpdateContext _context;
	private readonly ToolManifestClient _feed;
	private readonly TimeSpan _interval;
	private readonly object _gate = new();
	private int _busy; // 0/1 via Interlocked - operations never queue up behind each other
	private AppUpdateState _state;
	private AppUpdateOutcome _outcome;
	private AppUpdateError? _error;
	private Version? _available;
	private Uri? _changelog;
	private ToolPackagingStyle? _availableStyle;
	private int _progress;
	private bool _explicitCheck; // the last check was requested
	private string? _stagedPath;
	private ToolManifest? _stagedManifest;
	private ToolPackage? _stagedPackage;

	/// <summary>
	/// Prepares the engine; moves nothing.
	/// </summary>
	/// <param name="context">What the product hands over (<see cref="AppUpdateContext"/>); the product's GUID, settings and staging directory are mandatory.</param>
	/// <exception cref="ArgumentException">The context carries no product GUID, no settings or no staging directory.</exception>
	public AppUpdater(AppUpdateContext context)
	{
		_context = context ?? throw new ArgumentNullException(nameof(context));
		if (context.ProductId == Guid.Empty)
			throw new ArgumentException("A product GUID is required - it names the feed folder.", nameof(context));
		if (context.Settings == null)
			throw new ArgumentException("Update settings are required.", nameof(context));
		if (string.IsNullOrWhiteSpace(context.StagingDirectory))
			throw new ArgumentException("A staging directory is required.", nameof(context));
		_interval = context.CheckInterval ?? DefaultCheckInterval;

		Uri? downloadBase = Environment.GetEnvironmentVariable(FeedOverrideEnvironmentVariable) is { Length: > 0 } feed ? new Uri(feed) : context.DownloadBaseUri;
		string? host = downloadBase is not null && downloadBase.IsAbsoluteUri && !string.IsNullOrWhiteSpace(downloadBase.Host) ? downloadBase.Host : null;

		ExecutablePath = string.IsNullOrWhiteSpace(context.ExecutablePath) ? Product.ExecutablePath : context.ExecutablePath;
		InstalledVersion = context.InstalledVersion ?? ReadInstalledVersion(ExecutablePath);
		CanSelfUpdate = context.CanSelfUpdate ?? (ExecutablePath != null && IsSingleFileDeployment(ExecutablePath)); // the exchange mechanism is single-file-only
		string userAgent = LiveUpdateUserAgent.Build(ExecutablePath != null ? Path.GetFileNameWithoutExtension(ExecutablePath) : Product.ProcessName,
			InstalledVersion, Product.ProductName);
		_feed = new ToolManifestClient(downloadBase, host, context.HttpClient, userAgent);

		RestoreRecordedOffer();
		Internals.Log?.Debug("AppUpdater: {0} version {1} at {2}, feed {3}, self-update {4}", context.ProductId, InstalledVersion?.ToString() ?? "(unknown)", ExecutablePath ?? "(unknown)", _feed.BaseUri, CanSelfUpdate ? "possible" : "not possible (announce only)");
	}

	/// <summary>The product's permanent GUID - the name of its feed folder.</summary>
	public Guid ProductId => _context.ProductId;
	/// <summary>The running version; <see langword="null"/> when neither the context nor the EXE's file version information offers one - without a version the updater never fetches a package.</summary>
	public Version? InstalledVersion { get; }
	/// <summary>Full path of the running EXE (the exchange target); <see langword="null"/> when it could not be determined.</summary>
	public string? ExecutablePath { get; }
	/// <summary>Whether this deployment can exchange itself.</summary>
	public bool CanSelfUpdate { get; }
	/// <summary>
	/// Whether an available update can be applied here: a deployment that may exchange itself
	/// and a package style it can apply.
	/// </summary>
	public bool CanApplyAvailableUpdate
	{
		get
		{
			lock (_gate) return CanSelfUpdate && _availableStyle is null or ToolPackagingStyle.Portable;
		}
	}
	/// <summary>The feed root the client uses - diagnostics base.</summary>
	public Uri FeedBaseUri => _feed.BaseUri;
	/// <summary>Current position in the state model (<see cref="AppUpdateState"/>). <see cref="AppUpdateState.UpToDate"/> is the calm state until a check says otherwise.</summary>
	public AppUpdateState State
	{
		get { lock (_gate) return _state; }
	}
	/// <summary>Result of the most recent check or handling.</summary>
	public AppUpdateOutcome LastOutcome
	{
		get { lock (_gate) return _outcome; }
	}
	/// <summary>Kind of the last failure or advisory; <see langword="null"/> when there is none.</summary>
	public AppUpdateError? LastError
	{
		get { lock (_gate) return _error; }
	}
	/// <summary>Version the feed publishes while one is newer than the installed one; otherwise the staged package's version; <see langword="null"/> when none is known.</summary>
	public Version? AvailableVersion
	{
		get { lock (_gate) return _available; }
	}
	/// <summary>Release notes URL of the available or staged version; <see langword="null"/> when the feed offers none.</summary>
	public Uri? Changelog
	{
		get { lock (_gate) return _changelog; }
	}
	/// <summary>Download progress in whole percent while <see cref="State"/> is <see cref="AppUpdateState.Downloading"/>.</summary>
	public int Progress
	{
		get { lock (_gate) return _progress; }
	}
	/// <summary>Whether the most recent update check was started explicitly.</summary>
	public bool LastCheckWasExplicit
	{
		get { lock (_gate) return _explicitCheck; }
	}
	/// <summary>Path of the staged and verified package; <see langword="null"/> while none is staged.</summary>
	public string? StagedPackagePath
	{
		get { lock (_gate) return _stagedPath; }
	}
	/// <summary>
	/// Raised after every state change - never under the internal lock;
	/// handlers must marshal to the UI themselves.
	/// </summary>
	public event EventHandler? StateChanged;
	/// <summary>Whether the automatic check is due - the last one longer ago than the check interval, or never ran.</summary>
	public bool IsCheckDue => _context.Settings.LastUpdateCheckUtc is not { } last || DateTime.UtcNow - last >= _interval;
	private bool UpdatesSuppressed => RecoveryEnvironment.AmIRecoveryEnvironment || _context.UpdatesSuppressed(); // a recovery system and the product's own offline mode stay untouched
	/// <summary>
	/// The product's start-up check: if checks are switched on, a check is <see cref="IsCheckDue"/>
	/// and not <see cref="UpdatesSuppressed"/>, fetches the feed manifest once within
	/// <see cref="StartupCheckTimeout"/> and records the outcome; otherwise does nothing so that
	/// a known <see cref="AppUpdateState.UpdateAvailable"/>/<see cref="AppUpdateState.ReadyToInstall"/>
	/// survives.
	/// </summary>
	/// <param name="cancellationToken">Cancels the check.</param>
	public async Task CheckIfDueAsync(CancellationToken cancellationToken = default)
	{
		if (UpdatesSuppressed)
		{
			Internals.Log?.Debug("AppUpdater: update checks are suppressed by policy");
			return;
		}
		if (!_context.Settings.UpdateCheckEnabled)
		{
			Internals.Log?.Debug("AppUpdater: automatic update check is switched off");
			return;
		}
		if (!IsCheckDue)
		{
			Internals.Log?.Debug("AppUpdater: update check not due (last check {0:u})", _context.Settings.LastUpdateCheckUtc);
			return;
		}
		await CheckCoreAsync(explicitRequest: false, timeout: StartupCheckTimeout, cancellationToken).ConfigureAwait(false); // the one connection of a start has a bounded budget
	}
	/// <summary>
	/// Checks the feed right now. Bypasses the interval and the switch for automatic checks,
	/// but not <see cref="UpdatesSuppressed"/>.
	/// </summary>
	/// <param name="cancellationToken">Cancels the check.</param>
	public async Task CheckNowAsync(CancellationToken cancellationToken = default)
	{
		if (UpdatesSuppressed)
		{
			Internals.Log?.Debug("AppUpdater: update checks are suppressed by policy");
			return;
		}
		await CheckCoreAsync(true, null, cancellationToken).ConfigureAwait(false);
	}
	/// <summary>Shared body of <see cref="CheckIfDueAsync"/> and <see cref="CheckNowAsync"/> - <paramref name="timeout"/> bounds the request when given, <see langword="null"/> leaves it to the product's cancellation (explicit checks).</summary>
	private async Task CheckCoreAsync(bool explicitRequest, TimeSpan? timeout, CancellationToken cancellationToken)
	{
		if (!TryBegin())
		{
			Internals.Log?.Debug("AppUpdater: another operation is running - check skipped");
			return;
		}
		try
		{
			AppUpdateState previous;
			lock (_gate)
			{
				previous = _state;
				_explicitCheck = explicitRequest;
				_state = AppUpdateState.Checking;
				_error = null;
			}
			Raise();
			using CancellationTokenSource? limit = timeout is not null ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken) : null;
			limit?.CancelAfter(timeout!.Value);
			CancellationToken token = limit?.Token ?? cancellationToken;
			ToolManifest manifest;
			try
			{
				manifest = await _feed.FetchManifestAsync(ProductId, token).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				SetCheckFailed(previous, AppUpdateOutcome.NoConnection, AppUpdateError.NoConnection, "cancelled");
				return;
			}
			catch (OperationCanceledException)
			{
				SetCheckFailed(previous, AppUpdateOutcome.NoConnection, AppUpdateError.NoConnection, $"no answer within {timeout:g}");
				return;
			}
			catch (ToolManifestException exception)
			{
				SetCheckFailed(previous, AppUpdateOutcome.NoAnswer, AppUpdateError.NoAnswer, exception.Message); // something is there, but what came back is not a usable answer
				return;
			}
			catch (Exception exception)
			{
				SetCheckFailed(previous, AppUpdateOutcome.NoConnection, AppUpdateError.NoConnection, exception.Message);
				return;
			}
			ApplyManifest(manifest);
		}
		finally
		{
			End();
		}
	}
	/// <summary>Records a check that produced nothing; a known <see cref="AppUpdateState.UpdateAvailable"/>/<see cref="AppUpdateState.ReadyToInstall"/> survives it - only an answering feed changes an offer.</summary>
	private void SetCheckFailed(AppUpdateState previous, AppUpdateOutcome outcome, AppUpdateError error, string reason)
	{
		Internals.Log?.Info("AppUpdater: update check got no usable answer ({0}): {1}", error, reason);
		lock (_gate)
		{
			_outcome = outcome;
			_error = error;
			_state = previous is AppUpdateState.UpdateAvailable or AppUpdateState.ReadyToInstall
				? previous
				: _explicitCheck ? AppUpdateState.Failed : AppUpdateState.UpToDate; // known offer kept; an explicit check shows its failure, an automatic one stays calm
		}
		Raise();
	}
	private void ApplyManifest(ToolManifest manifest)
	{
		Version? installed = InstalledVersion;
		bool newer = installed is not null && manifest.Version > installed;
		ToolPackage? package = manifest.FindPackageForThisMachine();
		lock (_gate)
		{
			_context.Settings.LastUpdateCheckUtc = DateTime.UtcNow; // the attempt counts, a found version or not
			if (newer && package is not null)
			{
				_available = manifest.Version;
				_changelog = manifest.Changelog;
				_availableStyle = manifest.Style;
				_error = manifest.Style == ToolPackagingStyle.Portable ? null : AppUpdateError.CannotApplyStyle;
				_outcome = AppUpdateOutcome.UpdateAvailable;
				_context.Settings.UpdateAvailableVersion = manifest.Version.ToString(); // the offer persists, so it can be announced right after a restart
				// an already verified package of the same version stays ready to install
				bool stagedIsOffered = _stagedPath is not null && _stagedManifest is not null && _stagedManifest.Version == manifest.Version;
				_state = stagedIsOffered ? AppUpdateState.ReadyToInstall : AppUpdateState.UpdateAvailable;
			}
			else
			{
				_available = null;
				_changelog = null;
				_availableStyle = null;
				_error = newer ? AppUpdateError.NotForThisMachine : null; // no package fits this machine's architecture - the version exists, the build does not
				_outcome = AppUpdateOutcome.Current;
				_context.Settings.UpdateAvailableVersion = null;
				_state = AppUpdateState.UpToDate;
				ForgetStaged(); // the package on disk is outdated or from another machine
			}
		}
		if (newer && package is null)
		{
			Internals.Log?.Info("AppUpdater: {0} is published but not for this machine's architecture - nothing to offer", manifest.Version);
		}
		else if (newer)
		{
			Internals.Log?.Info("AppUpdater: version {0} available (installed {1}, {2})", manifest.Version, installed, manifest.StyleName);
		}
		else
		{
			Internals.Log?.Debug("AppUpdater: version {0} is current (feed offers {1})", installed, manifest.Version);
		}
		Persist();
		Raise();
	}
	/// <summary>
	/// Prepares the installation: if an update is <see cref="AppUpdateState.UpdateAvailable"/>
	/// and it is a self-updatable deployment (<see cref="CanSelfUpdate"/>), downloads the
	/// package and verifies it. Downloads never run in parallel.
	/// </summary>
	/// <param name="cancellationToken">Cancels the work; a cancelled download returns to <see cref="AppUpdateState.UpdateAvailable"/>.</param>
	public async Task DownloadAsync(CancellationToken cancellationToken = default)
	{
		if (!CanSelfUpdate)
		{
			Internals.Log?.Info("AppUpdater: this deployment cannot exchange itself - download skipped");
			return; // announce only
		}
		if (UpdatesSuppressed)
			return; // recovery environments and the product's own offline mode download nothing
		if (!TryBegin())
		{
			Internals.Log?.Debug("AppUpdater: another operation is running - download skipped");
			return;
		}
		try
		{
			Version? installed;
			string path;
			lock (_gate)
			{
				if (_state is not (AppUpdateState.UpdateAvailable or AppUpdateState.ReadyToInstall or AppUpdateState.Failed))
					return;
				_state = AppUpdateState.Downloading;
				_progress = 0;
				_error = null;
			}
			Raise();
			ToolManifest manifest;
			try
			{
				manifest = await _feed.FetchManifestAsync(ProductId, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				throw;
			}
			catch (ToolManifestException exception)
			{
				SetFailed(AppUpdateError.NoAnswer, exception.Message);
				return;
			}
			catch (Exception exception)
			{
				SetFailed(AppUpdateError.NoConnection, exception.Message);
				return;
			}
			installed = InstalledVersion;
			ToolPackage? package = manifest.FindPackageForThisMachine();
			if (installed is null || manifest.Version <= installed || package is null) // a running EXE never downloads a package it cannot exchange
			{
				Internals.Log?.Info("AppUpdater: feed offers {0} for installed {1} - nothing to download", manifest.Version, installed);
				ApplyManifest(manifest);
				return;
			}
			if (manifest.Style != ToolPackagingStyle.Portable)
			{
				lock (_gate) // the offer stays visible as announcement, the package is not offered for self-exchange
				{
					_availableStyle = manifest.Style;
					_error = AppUpdateError.CannotApplyStyle;
					_state = AppUpdateState.UpdateAvailable;
				}
				Internals.Log?.Info("AppUpdater: feed publishes {0} as {1} - a running EXE cannot apply that to itself", manifest.Version, manifest.StyleName);
				Raise();
				return;
			}
			path = await _feed.DownloadPackageAsync(ProductId, manifest, package, _context.StagingDirectory, new ProgressSink(this), cancellationToken).ConfigureAwait(false);
			lock (_gate)
			{
				_stagedPath = path;
				_stagedManifest = manifest;
				_stagedPackage = package;
				_available = manifest.Version;
				_changelog = manifest.Changelog;
				_availableStyle = manifest.Style;
				_progress = 100;
				_state = AppUpdateState.ReadyToInstall;
			}
			Internals.Log?.Info("AppUpdater: version {0} staged and verified at {1}", manifest.Version, path);
			Raise();
		}
		catch (OperationCanceledException)
		{
			lock (_gate)
			{ // back to the offer; the next call starts the download again
				_state = AppUpdateState.UpdateAvailable;
				_progress = 0;
			}
			Raise();
		}
		catch (ToolPackageVerificationException exception)
		{
			SetFailed(AppUpdateError.VerificationFailed, $"{exception.Failure}: {exception.Message}"); // a package that fails verification never becomes ready to install
		}
		catch (Exception exception)
		{
			SetFailed(AppUpdateError.DownloadFailed, exception.Message);
		}
		finally
		{
			End();
		}
	}
	private void SetFailed(AppUpdateError error, string reason)
	{
		Internals.Log?.Error("AppUpdater: {0}: {1}", error, reason);
		lock (_gate)
		{
			_state = AppUpdateState.Failed;
			_error = error;
			_progress = 0;
		}
		Raise();
	}
	/// <summary>
	/// Installs the <see cref="AppUpdateState.ReadyToInstall"/> package: re-checks the staged
	/// package (it must still verify), then hands the exchange of the EXE and the restart over
	/// to an external helper - the only way a running EXE can overwrite itself.
	/// </summary>
	/// <returns>
	/// <see langword="true"/> when the helper was started and the application has to exit; otherwise <see langword="false"/>
	/// (the product keeps running and should inform the user; 
	/// the failure reason is in the log).
	/// </returns>
	public bool InstallAndRestart()
	{
		string path;
		ToolManifest manifest;
		ToolPackage package;
		lock (_gate)
		{
			if (_state != AppUpdateState.ReadyToInstall || _stagedPath is null || _stagedManifest is null || _stagedPackage is null)
				return false;
			path = _stagedPath;
			manifest = _stagedManifest;
			package = _stagedPackage;
		}
		if (!ToolManifestClient.IsPackageValid(path, manifest, package)) // short file or changed byte? - delete it and wait for a fresh download
		{
			TryDelete(path);
			lock (_gate)
			{
				ForgetStaged();
				_state = AppUpdateState.Failed;
				_error = AppUpdateError.VerificationFailed;
			}
			Internals.Log?.Error("AppUpdater: staged package {0} no longer passes verification - deleted", path);
			Raise();
			return false;
		}
		if (string.IsNullOrWhiteSpace(ExecutablePath))
		{
			SetFailed(AppUpdateError.ExchangeFailed, "the running executable could not be determined");
			return false;
		}
		bool started = Install.StartSingleFileExchange(path, ExecutablePath, true, null);
		lock (_gate)
		{
			if (started)
			{
				_state = AppUpdateState.Installing;
				_error = null;
			}
			else
			{ // a declined helper start leaves the installation retryable
				_state = AppUpdateState.ReadyToInstall;
				_error = AppUpdateError.ExchangeDeclined;
			}
		}
		Internals.Log?.Info(started
			? "AppUpdater: exchange helper started - the application has to exit now"
			: "AppUpdater: exchange helper was not started - the application keeps running");
		Raise();
		return started;
	}
	/// <summary>Fallback for deployments that cannot exchange themselves: opens the product's download page so the newest version can be installed by hand.</summary>
	public void OpenDownloadPage()
	{
		try
		{
			GoID.OpenLiveUpdateMoreInfoID(AvailableVersion, null);
		}
		catch (Exception exception)
		{
			Internals.Log?.Error("AppUpdater: the download page could not be opened: {0}", exception.Message);
		}
	}
	/// <summary>Recognises a start by the updater and executes the helper's work.</summary>
	/// <returns>
	/// <see langword="true"/> when a helper role was executed - the host must return from the entry point. 
	/// <see langword="false"/> on a normal start: continue normally.
	/// </returns>
	public static bool TryRunAsUpdater(string[] args)
		=> SingleFileUpdate.TryRunAsUpdater(args);
	/// <summary>
	/// Cleans up after a start: leftovers of an exchange, obsolete staged versions and an empty
	/// staging directory are removed. Harmless without leftovers.
	/// </summary>
	/// <param name="productId">The product's GUID (staging layout); <see cref="Guid.Empty"/> skips the staging cleanup.</param>
	/// <param name="stagingDirectory">The product-named staging base (<see cref="AppUpdateContext.StagingDirectory"/>); <see langword="null"/> skips the staging cleanup.</param>
	/// <param name="installedVersion">The running version (sort out staged versions that are no longer new); when omitted: reads the running EXE's file version information.</param>
	public static void CleanUpAfterStart(Guid productId, string? stagingDirectory, Version? installedVersion = null)
	{
		SingleFileUpdate.CleanUpAfterUpdate(null, null);
		try
		{
			if (productId == Guid.Empty || string.IsNullOrWhiteSpace(stagingDirectory))
				return;
			string root = ToolManifestClient.GetStagingDirectory(productId, stagingDirectory);
			if (!Directory.Exists(root))
				return;
			installedVersion ??= ReadInstalledVersion(Product.ExecutablePath);
			foreach (string directory in Directory.GetDirectories(root))
			{
				if (!Version.TryParse(Path.GetFileName(directory), out Version? staged) || (installedVersion is not null && staged <= installedVersion))
				{
					Directory.Delete(directory, true); // outdated or unparseable directory
					Internals.Log?.Debug("AppUpdater: obsolete staged package {0} removed", directory);
				}
			}
			if (Directory.GetFileSystemEntries(root).Length == 0)
			{
				ToolManifestClient.DiscardStagedPackages(productId, stagingDirectory);
			}
		}
		catch (Exception exception)
		{
			Internals.Log?.Debug("AppUpdater: cleaning the staging directory failed: {0}", exception.Message);
		}
	}
	/// <summary>Whether the EXE is a self-contained single-file deployment: no assembly, dependency or runtime-config file next to it.</summary>
	public static bool IsSingleFileDeployment(string? executablePath)
	{
		try
		{
			string? folder = Path.GetDirectoryName(executablePath);
			string name = Path.GetFileNameWithoutExtension(executablePath);
			if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(name))
				return false;
			return !File.Exists(Path.Combine(folder, name + ".dll"))
				&& !File.Exists(Path.Combine(folder, name + ".deps.json"))
				&& !File.Exists(Path.Combine(folder, name + ".runtimeconfig.json"));
		}
		catch (Exception)
		{
			return false;
		}
	}
	/// <summary>
	/// The released version of the EXE in <paramref name="executablePath"/>, read from its
	/// Win32 file version information; falls back to <see cref="Product"/>.
	/// </summary>
	public static Version? ReadInstalledVersion(string? executablePath)
	{
		if (!string.IsNullOrWhiteSpace(executablePath))
		{
			try
			{
				FileVersionInfo info = FileVersionInfo.GetVersionInfo(executablePath);
				Version version = new(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
				if (version > new Version(0, 0, 0, 0))
					return version;
			}
			catch (Exception)
			{
				// hand over to the product assembly below
			}
		}
		return Product.Version;
	}
	/// <summary>
	/// Takes over an update offer recorded by an earlier run (<see cref="AppUpdateContext.Settings"/>,
	/// <see cref="IUpdateSettings.UpdateAvailableVersion"/>) so it can be announced from the
	/// start without re-checking the feed. An offer that is not newer than the running program
	/// is stale and gets deleted.
	/// </summary>
	private void RestoreRecordedOffer()
	{
		string? recorded = _context.Settings.UpdateAvailableVersion;
		if (string.IsNullOrWhiteSpace(recorded) || !Version.TryParse(recorded, out Version? version))
			return;
		if (InstalledVersion is null || version <= InstalledVersion)
		{
			_context.Settings.UpdateAvailableVersion = null; // stale - the product already carries this version or a newer one
			Persist();
			return;
		}
		_available = version;
		_availableStyle = null;
		_outcome = AppUpdateOutcome.UpdateAvailable;
		_state = AppUpdateState.UpdateAvailable;
		Internals.Log?.Debug("AppUpdater: recorded offer {0} restored", version);
	}
	private void ForgetStaged()
	{
		_stagedPath = null;
		_stagedManifest = null;
		_stagedPackage = null;
	}
	private bool TryBegin()
		=> Interlocked.CompareExchange(ref _busy, 1, 0) == 0;
	private void End()
		=> Volatile.Write(ref _busy, 0);
	private void Persist()
	{
		try
		{
			_context.PersistSettings?.Invoke();
		}
		catch (Exception exception)
		{
			Internals.Log?.Debug("AppUpdater: persisting the update settings failed: {0}", exception.Message);
		}
	}
	private void Raise()
	{
		EventHandler? handlers = StateChanged;
		try
		{
			handlers?.Invoke(this, EventArgs.Empty);
		}
		catch (Exception exception)
		{
			Internals.Log?.Error(exception, "AppUpdater: a StateChanged handler failed");
		}
	}
	private static void TryDelete(string path)
	{
		try
		{
			if (File.Exists(path))
				File.Delete(path);
		}
		catch (Exception)
		{
			// a leftover only costs disk space
		}
	}
	private sealed class ProgressSink(AppUpdater owner) : IProgress<Download.Progress>
	{
		public void Report(Download.Progress value)
		{
			if (value.Result != Download.ResultEnum.Running)
				return;
			int percent = value.ProgressValue;
			lock (owner._gate)
			{
				if (owner._state != AppUpdateState.Downloading || owner._progress == percent)
					return;
				owner._progress = percent;
			}
			owner.Raise();
		}
	}
}
