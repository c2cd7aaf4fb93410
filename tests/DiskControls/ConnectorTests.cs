using MelsaRa.SafeErase.Tests.Storage;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;

namespace MelsaRa.SafeErase.Tests.DiskControls;

/// <summary>The "Test connection" write proof of the S3 and WebDAV destination dialogs, against the test servers (tests/servers).</summary>
public class ConnectorTests
{
    private readonly string _folder = "dc-" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task WebDav_TestAccess_WritesAndRemovesItsProbe()
    {
        var result = await WebDavDestinationConnector.TestAccessAsync(TestServers.WebDavUrl, "", false, "", "melsara", "melsara");

        Assert.True(result.Success, result.Failure + " " + result.Detail);
    }

    [Theory]
    [InlineData(true, "melsara", DestinationConnectionFailure.PathNotFound)]
    [InlineData(false, "wrong", DestinationConnectionFailure.AuthenticationFailed)]
    public async Task WebDav_TestAccess_NamesWhatIsWrong(bool missingFolder, string password, DestinationConnectionFailure expected)
    {
        var result = await WebDavDestinationConnector.TestAccessAsync(TestServers.WebDavUrl, "", false, missingFolder ? _folder : "", "melsara", password);

        Assert.Equal(expected, result.Failure);
    }

    [Fact]
    public async Task S3_TestAccess_WritesAndRemovesItsProbe()
    {
        var result = await S3DestinationConnector.TestAccessAsync(TestServers.S3Url, "", TestServers.Bucket, _folder, "S3RVER", "S3RVER", false);

        Assert.True(result.Success, result.Failure + " " + result.Detail);
    }

    [Theory]
    [InlineData("no-such-bucket", "S3RVER", DestinationConnectionFailure.BucketNotFound)]
    [InlineData(TestServers.Bucket, "UNKNOWN", DestinationConnectionFailure.AuthenticationFailed)]
    public async Task S3_TestAccess_NamesWhatIsWrong(string bucket, string accessKey, DestinationConnectionFailure expected)
    {
        var result = await S3DestinationConnector.TestAccessAsync(TestServers.S3Url, "", bucket, _folder, accessKey, "S3RVER", false);

        Assert.Equal(expected, result.Failure);
    }

    [Fact]
    public async Task TestAccess_WithoutAnAddress_IsAnInvalidConfiguration()
    {
        Assert.Equal(DestinationConnectionFailure.InvalidConfiguration,
            (await WebDavDestinationConnector.TestAccessAsync(" ", "", true, "", "u", "p")).Failure);
        Assert.Equal(DestinationConnectionFailure.InvalidConfiguration,
            (await S3DestinationConnector.TestAccessAsync("", "", "b", "", "k", "s", true)).Failure);
    }
}
