using System.Security.Cryptography;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Install;

namespace MelsaRa.SafeErase.Tests.Updater;

public class AppUpdaterTests : IDisposable
{
    private readonly UpdateFeed _feed = new();
    private readonly string _staging = Directory.CreateTempSubdirectory("se-staging-").FullName;
    private readonly Settings _settings = new();

    private sealed class Settings : IUpdateSettings
    {
        public bool UpdateCheckEnabled => true;
        public DateTime? LastUpdateCheckUtc { get; set; }
        public string? UpdateAvailableVersion { get; set; }
    }

    public AppUpdaterTests()
    {
        // The feed the product names is the vendor's; the override points it at the local one.
        Environment.SetEnvironmentVariable(AppUpdater.FeedOverrideEnvironmentVariable, UpdateFeed.BaseUri.AbsoluteUri);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppUpdater.FeedOverrideEnvironmentVariable, null);
        _feed.Dispose();
        Directory.Delete(_staging, true);
    }

    private AppUpdater Updater(string installed) => new(new AppUpdateContext
    {
        ProductId = _feed.ProductId,
        Settings = _settings,
        StagingDirectory = _staging,
        InstalledVersion = Version.Parse(installed),
        ExecutablePath = Path.Combine(_staging, "Tool.exe"),
        CanSelfUpdate = true,
        HttpClient = _feed.Client,
    });

    [Theory]
    [InlineData("2.0.9.0", AppUpdateState.UpdateAvailable, AppUpdateOutcome.UpdateAvailable, "2.1.0.0")]
    [InlineData("2.1.0.0", AppUpdateState.UpToDate, AppUpdateOutcome.Current, null)]
    [InlineData("3.0", AppUpdateState.UpToDate, AppUpdateOutcome.Current, null)]
    public async Task CheckNow_ComparesTheFeedVersionWithTheInstalledOne(string installed, AppUpdateState state, AppUpdateOutcome outcome, string? offered)
    {
        _feed.Publish("2.1.0.0", [1, 2, 3]);
        AppUpdater updater = Updater(installed);

        await updater.CheckNowAsync();

        Assert.Equal(UpdateFeed.BaseUri, updater.FeedBaseUri);
        Assert.Equal((state, outcome, null), (updater.State, updater.LastOutcome, updater.LastError));
        Assert.Equal(offered, updater.AvailableVersion?.ToString());
        Assert.Equal(offered, _settings.UpdateAvailableVersion);
        Assert.NotNull(_settings.LastUpdateCheckUtc);
    }

    [Fact]
    public async Task Download_ReportsProgressWhileTheBytesArrive()
    {
        _feed.Publish("2.1.0.0", RandomNumberGenerator.GetBytes(400_000));
        AppUpdater updater = Updater("2.0.0.0");
        await updater.CheckNowAsync();
        List<int> progress = [];
        updater.StateChanged += (_, _) => { if (updater.State == AppUpdateState.Downloading) progress.Add(updater.Progress); };

        await updater.DownloadAsync();

        Assert.Contains(progress, percent => percent is > 0 and < 100);
        Assert.Equal(100, progress[^1]);
        // Size and SHA-256 pass; the package carries no signature of the publisher, so it is never ready to install.
        Assert.Equal((AppUpdateState.Failed, AppUpdateError.VerificationFailed), (updater.State, updater.LastError));
        Assert.Empty(Directory.GetFiles(_staging, "*", SearchOption.AllDirectories));
    }
}
