using System.Security.Cryptography;
using MelsaRa.Shared.Lib.Install;

namespace MelsaRa.SafeErase.Tests.Updater;

public class ToolManifestClientTests : IDisposable
{
    private readonly UpdateFeed _feed = new();
    private readonly string _staging = Directory.CreateTempSubdirectory("se-staging-").FullName;

    public void Dispose()
    {
        _feed.Dispose();
        Directory.Delete(_staging, true);
    }

    private sealed class Recorder : IProgress<Download.Progress>
    {
        public List<Download.Progress> Reports { get; } = [];
        public void Report(Download.Progress value) => Reports.Add(value);
    }

    // The package is random bytes: size and SHA-256 pass, then the Authenticode check of the publisher refuses it.
    [Theory]
    [InlineData(false, 0, ToolPackageVerificationFailure.Signature)]
    [InlineData(true, 0, ToolPackageVerificationFailure.Sha256)]
    [InlineData(false, 1, ToolPackageVerificationFailure.Size)]
    public async Task DownloadPackage_ChecksSizeAndSha256(bool wrongSha256, int extraSize, ToolPackageVerificationFailure failure)
    {
        byte[] package = RandomNumberGenerator.GetBytes(300_000);
        _feed.Publish("5.0.1.2", package, wrongSha256 ? new string('a', 64) : null, package.Length + extraSize);
        ToolManifestClient client = new(UpdateFeed.BaseUri, "127.0.0.1", _feed.Client);
        ToolManifest manifest = await client.FetchManifestAsync(_feed.ProductId);
        ToolPackage? mine = manifest.FindPackageForThisMachine();
        Recorder progress = new();

        var refused = await Assert.ThrowsAsync<ToolPackageVerificationException>(
            () => client.DownloadPackageAsync(_feed.ProductId, manifest, mine!, _staging, progress));

        Assert.Equal(failure, refused.Failure);
        Assert.Equal(Download.ResultEnum.Error, progress.Reports[^1].Result);
        Assert.Empty(Directory.GetFiles(_staging, "*", SearchOption.AllDirectories));
        if (extraSize == 0)
        {
            int[] running = progress.Reports.Where(p => p.Result == Download.ResultEnum.Running).Select(p => p.ProgressValue).ToArray();
            Assert.Equal(running.Order(), running);
            Assert.Equal(100, running[^1]);
        }
    }

    [Theory]
    [InlineData("https://updates.oo-software.com/", true)]
    [InlineData("https://oo-software.com/feed/", true)]
    [InlineData("http://updates.oo-software.com/", false)]
    [InlineData("https://evil-oo-software.com/", false)]
    [InlineData("https://oo-software.com.attacker.example/", false)]
    [InlineData(null, false)] // the local feed
    public void Feed_OffTheAllowedDomainIsRefused(string? feed, bool allowed)
    {
        Uri baseUri = feed is null ? UpdateFeed.BaseUri : new Uri(feed);

        var refused = Record.Exception(() => new ToolManifestClient(baseUri, "oo-software.com", _feed.Client));

        if (allowed) Assert.Null(refused);
        else Assert.IsType<UntrustedUpdateSourceException>(refused);
    }
}
