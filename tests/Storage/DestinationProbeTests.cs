using System.Net;
using System.Net.Sockets;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.SafeErase.Tests.Storage;

/// <summary>DestinationProbe.Run over both stores: a destination that takes the test file, and the first failure of one that does not.</summary>
public class DestinationProbeTests
{
    public static TheoryData<string, DestinationProbeFailure> Destinations => new()
    {
        { "s3", DestinationProbeFailure.None },
        { "s3 missing bucket", DestinationProbeFailure.NotFound },
        { "s3 wrong key", DestinationProbeFailure.AuthenticationFailed },
        { "webdav", DestinationProbeFailure.None },
        { "webdav missing folder", DestinationProbeFailure.NotFound },
        { "webdav wrong password", DestinationProbeFailure.AuthenticationFailed },
        { "webdav nobody listening", DestinationProbeFailure.Unreachable },
        { "webdav server never answers", DestinationProbeFailure.Timeout },
    };

    [Theory]
    [MemberData(nameof(Destinations))]
    public void Run_ClassifiesTheDestination(string destination, DestinationProbeFailure expected)
    {
        // Takes connections (the backlog does) and never answers them.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var endpoint = destination switch
        {
            "s3" => TestServers.S3(),
            "s3 missing bucket" => TestServers.S3(bucket: "no-such-bucket"),
            "s3 wrong key" => TestServers.S3(accessKey: "WRONG"),
            "webdav" => TestServers.WebDav(),
            "webdav missing folder" => TestServers.WebDav(folder: "no-such-folder"),
            "webdav wrong password" => TestServers.WebDav(password: "wrong"),
            "webdav nobody listening" => TestServers.WebDav() with { Location = "http://127.0.0.1:9" },
            _ => TestServers.WebDav() with { Location = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, Timeout = TimeSpan.FromSeconds(1) }
        };
        using var store = FileStoreFactory.Create(endpoint);

        var result = DestinationProbe.Run(store);

        Assert.Equal(expected, result.Failure);
        if (result.Success)
            Assert.DoesNotContain(store.Enumerate(string.Empty, recursive: false), e => e.RelativePath.StartsWith(".nordwell-connection-test-"));
    }
}
