using MelsaRa.Shared.Lib.Base.Storage;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.SafeErase.Tests.DiskControls;

/// <summary>The destination rules of DiskControls that hold no WPF type: URIs and keys, results, drive ranking, type gates.</summary>
public class BackupDestinationRulesTests
{
    [Theory]
    [InlineData(@"\\nas\backup", BackupDestinationType.NetworkShare)]
    [InlineData("s3://minio.local/bucket", BackupDestinationType.S3Compatible)]
    [InlineData("https://bucket.s3.eu-central-1.amazonaws.com", BackupDestinationType.S3Compatible)]
    [InlineData("https://cloud.example/remote.php/dav/files/me", BackupDestinationType.WebDav)]
    [InlineData(@"D:\Backups", BackupDestinationType.LocalFolder)]
    public void DetermineType_ClassifiesByShape(string pathOrUri, BackupDestinationType expected)
    {
        Assert.Equal(expected, BackupDestinationUri.DetermineType(pathOrUri));
    }

    [Theory]
    [InlineData("dav.example", "8443", true, "/backups/pc1/", "https://dav.example:8443/backups/pc1")]
    [InlineData("http://dav.example/", "", true, "", "http://dav.example")]
    [InlineData("", "80", false, "x", "")]
    public void BuildWebDavUri_PutsSchemePortAndPathInOnePlace(string server, string port, bool ssl, string basePath, string expected)
    {
        Assert.Equal(expected, BackupDestinationUri.BuildWebDavUri(server, port, ssl, basePath));
    }

    [Fact]
    public void NormalizeRemoteUriInput_TurnsBackslashesAndFoldsDoubleSlashes()
    {
        Assert.Equal("https://dav.example/a/b", BackupDestinationUri.NormalizeRemoteUriInput(@" https://dav.example\\a\b "));
        Assert.Equal(@"D:\x", BackupDestinationUri.NormalizeRemoteUriInput(@"D:\x"));
    }

    [Fact]
    public void SavedDestinations_AreRehydratedFromTheirUri_AndKeepTheirCredentialKey()
    {
        var s3 = new BackupDestination { Type = BackupDestinationType.S3Compatible, PathOrUri = "https://minio.local:9000/tenant/backups" };
        BackupDestinationUri.Rehydrate(s3);
        Assert.Equal(("https://minio.local:9000/tenant", "backups", true), (s3.S3Endpoint, s3.S3BucketName, s3.S3UseSsl));
        Assert.Equal("s3://minio.local:9000/tenant/backups", s3.GetCredentialKey());

        var dav = new BackupDestination { Type = BackupDestinationType.WebDav, PathOrUri = "http://dav.example:8080/backups/pc1" };
        BackupDestinationUri.Rehydrate(dav);
        Assert.Equal(("http://dav.example", "8080", false, "backups/pc1"), (dav.WebDavServerUrl, dav.WebDavPort, dav.WebDavUseSsl, dav.WebDavBasePath));
        Assert.Equal("webdav://dav.example:8080", dav.GetCredentialKey());

        // A destination whose fields are set keeps them.
        var edited = new BackupDestination { Type = BackupDestinationType.WebDav, PathOrUri = "http://other/x", WebDavServerUrl = "https://dav.example" };
        BackupDestinationUri.Rehydrate(edited);
        Assert.Equal("https://dav.example", edited.WebDavServerUrl);
    }

    [Theory]
    [InlineData(DestinationProbeFailure.NotFound, DestinationConnectionFailure.BucketNotFound, DestinationConnectionFailure.BucketNotFound)]
    [InlineData(DestinationProbeFailure.NotFound, DestinationConnectionFailure.PathNotFound, DestinationConnectionFailure.PathNotFound)]
    [InlineData(DestinationProbeFailure.Unreachable, DestinationConnectionFailure.PathNotFound, DestinationConnectionFailure.HostUnreachable)]
    [InlineData(DestinationProbeFailure.QuotaExceeded, DestinationConnectionFailure.PathNotFound, DestinationConnectionFailure.QuotaExceeded)]
    [InlineData(DestinationProbeFailure.None, DestinationConnectionFailure.PathNotFound, DestinationConnectionFailure.None)]
    public void FromProbe_MapsTheProbeFailure_NotFoundPerDestination(DestinationProbeFailure probe, DestinationConnectionFailure notFound, DestinationConnectionFailure expected)
    {
        var result = DestinationConnectionResult.FromProbe(new DestinationProbeResult(probe, "detail", "eu-1"), notFound);

        Assert.Equal(expected, result.Failure);
        Assert.Equal(expected == DestinationConnectionFailure.None, result.Success);
        Assert.Equal("eu-1", result.Region);
    }

    [Fact]
    public void Message_NamesTheRegionOnSuccess_AndTheFailureOtherwise()
    {
        Assert.Contains("eu-1", (DestinationConnectionResult.Ok() with { Region = "eu-1" }).Message);
        Assert.Equal(MelsaRa.Shared.Lib.DiskControls.Properties.Resources.BackupDestinations_ConnectionFailed_AuthFailed,
            DestinationConnectionResult.Failed(DestinationConnectionFailure.AuthenticationFailed).Message);
        Assert.Equal(DestinationConnectionFailure.Unknown, DestinationConnectionResult.Failed(DestinationConnectionFailure.None).Failure);
    }

    public static TheoryData<Exception, DestinationConnectionFailure> Exceptions => new()
    {
        { new TaskCanceledException(), DestinationConnectionFailure.Timeout },
        { new HttpRequestException("tls", new System.Security.Authentication.AuthenticationException()), DestinationConnectionFailure.CertificateError },
        { new HttpRequestException("refused"), DestinationConnectionFailure.HostUnreachable },
        { new UriFormatException(), DestinationConnectionFailure.InvalidConfiguration },
        { new InvalidOperationException(), DestinationConnectionFailure.Unknown },
    };

    [Theory]
    [MemberData(nameof(Exceptions))]
    public void FromException_ClassifiesTheTransportError(Exception exception, DestinationConnectionFailure expected)
    {
        Assert.Equal(expected, DestinationConnectionResult.FromException(exception).Failure);
    }

    [Theory]
    [InlineData(DestinationDriveKind.Fixed, 100L, false, 200L, "NotEnoughSpace")]
    [InlineData(DestinationDriveKind.Fixed, 100L, true, 200L, "NotEnoughSpace")]
    [InlineData(DestinationDriveKind.Fixed, 300L, true, 200L, "SameAsSource")]
    [InlineData(DestinationDriveKind.Network, 0L, false, 0L, "Recommended")]
    [InlineData(DestinationDriveKind.Removable, 300L, false, 200L, "Suitable")]
    public void Evaluate_RanksSpaceFirstThenSourceThenKind(DestinationDriveKind kind, long free, bool holdsSource, long proposed, string expected)
    {
        Assert.Equal(expected, DriveRecommendations.Evaluate(kind, free, holdsSource, proposed).ToString());
    }

    [Fact]
    public void ApplyTag_ShowsAPillForEveryRankButSuitable()
    {
        var item = new BackupDestinationItemViewModel(new BackupDestination());

        DriveRecommendations.ApplyTag(item, DriveRecommendation.NotEnoughSpace);
        Assert.True(item.ShowTag);
        Assert.Equal(PillTone.Warning, item.TagTone);

        DriveRecommendations.ApplyTag(item, DriveRecommendation.Suitable);
        Assert.False(item.ShowTag);
    }

    [Fact]
    public void CloudTypes_AreOfferedOnlyWithTheCloudScope()
    {
        bool before = BackupDestinationFeatures.CloudDestinations;
        try
        {
            BackupDestinationFeatures.CloudDestinations = false;
            Assert.Equal(new[] { BackupDestinationType.LocalFolder, BackupDestinationType.NetworkShare }, BackupDestinationFeatures.AvailableTypes);
            Assert.Equal(new[] { BackupDestinationType.NetworkShare },
                BackupDestinationFeatures.Narrow(new[] { BackupDestinationType.NetworkShare, BackupDestinationType.WebDav }));

            BackupDestinationFeatures.CloudDestinations = true;
            Assert.Equal(BackupDestinationFeatures.AllTypes, BackupDestinationFeatures.Narrow(null));
        }
        finally
        {
            BackupDestinationFeatures.CloudDestinations = before;
        }
    }
}
