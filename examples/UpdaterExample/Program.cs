// Example: the updater. UpdaterExample <product GUID> <installed version> [feed URL]
// checks the product's feed and downloads and verifies the package for this machine, as a product's AppUpdater does.
// The feed defaults to the vendor's; a URL here (or the OO_UPDATE_FEED environment variable) points it elsewhere.
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Install;

if (AppUpdater.TryRunAsUpdater(args))
    return 0; // this start was the exchange helper

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: UpdaterExample <product GUID> <installed version> [feed URL]");
    return 2;
}

string staging = Path.Combine(Path.GetTempPath(), "UpdaterExample");
AppUpdater.CleanUpAfterStart(Guid.Parse(args[0]), staging, Version.Parse(args[1]));

AppUpdater updater = new(new AppUpdateContext
{
    ProductId = Guid.Parse(args[0]),
    Settings = new Settings(),
    StagingDirectory = staging,
    InstalledVersion = Version.Parse(args[1]),
    CanSelfUpdate = true,
    DownloadBaseUri = args.Length > 2 ? new Uri(args[2]) : null,
});
updater.StateChanged += (_, _) => Console.WriteLine($"{updater.State} {(updater.State == AppUpdateState.Downloading ? updater.Progress + "%" : "")}");

Console.WriteLine($"feed {updater.FeedBaseUri}");
await updater.CheckNowAsync();
Console.WriteLine($"check: {updater.LastOutcome} {updater.AvailableVersion} {updater.Changelog} {updater.LastError}");

if (updater.State == AppUpdateState.UpdateAvailable)
{
    await updater.DownloadAsync();
    Console.WriteLine(updater.State == AppUpdateState.ReadyToInstall ? $"staged: {updater.StagedPackagePath}" : $"download: {updater.LastError}");
}
return 0;

sealed class Settings : IUpdateSettings
{
    public bool UpdateCheckEnabled => true;
    public DateTime? LastUpdateCheckUtc { get; set; }
    public string? UpdateAvailableVersion { get; set; }
}
