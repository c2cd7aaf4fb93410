using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;

namespace MelsaRa.SafeErase.Tests.Records;

/// <summary>
/// A record signed with the ephemeral key gets an RFC 3161 time stamp from the authority .ci/run starts on this machine
/// (stubs/TimestampAuthority: real tokens from `openssl ts`, its CA trusted nowhere).
/// </summary>
public class RecordTimestampTests
{
    private static Uri AuthorityUrl => new(Environment.GetEnvironmentVariable("MELSARA_TEST_TSA_URL") ?? "http://127.0.0.1:47318/");

    [Fact]
    public void A_timestamp_from_the_authority_is_added_to_the_signature_and_checked()
    {
        var before = DateTime.UtcNow.AddSeconds(-2);
        // The sealer of ErasureRecordSigning.ForLocalExecutor: the ephemeral key, time-stamped by the configured authority.
        var sealer = new CmsErasureRecordSealer(new EphemeralSigningKeyProvider(EphemeralSigningKeyProvider.WithoutService),
            timestamps: () => new HttpTimestampAuthority(AuthorityUrl));

        var seal = sealer.Seal(RecordSamples.Record());

        Assert.Equal(".oose", seal.FileExtension);
        Assert.Null(seal.TimestampError);
        Assert.True(RecordTimestamping.HasTimestamp(seal.Content));
        var check = ErasureRecordVerifier.Verify(seal.Content);
        Assert.Equal(RecordSignatureState.Valid, check.State);
        // The token belongs to this signature; its authority's CA is not trusted here, so the time cannot be vouched for.
        Assert.Equal(RecordTimestampState.Unverifiable, check.Timestamp!.State);
        Assert.False(check.HasValidTimestamp);
        Assert.InRange(check.Timestamp.TimeUtc!.Value, before, DateTime.UtcNow.AddSeconds(2));
        Assert.False(check.Timestamp.AddedLater);
        Assert.Contains("Test Timestamp Authority", check.Timestamp.Authority!.Subject);
    }

    [Fact]
    public void Records_stored_without_a_timestamp_are_stamped_later_and_stay_in_the_chain()
    {
        var folder = Directory.CreateTempSubdirectory("melsara-stamp-").FullName;
        try
        {
            var store = new ErasureRecordStore(folder);
            var chain = new ErasureRecordChain(store);
            var sealer = new CmsErasureRecordSealer(new EphemeralSigningKeyProvider(EphemeralSigningKeyProvider.WithoutService));
            store.EnsureFolder();
            for (var i = 0; i < 2; i++)
            {
                var record = RecordSamples.Record();
                chain.Append(link =>
                {
                    record.Sequence = link.Sequence;
                    record.PreviousRecordHash = link.PreviousHash;
                    var seal = sealer.Seal(record);
                    return (store.Save(record, seal.Content, seal.FileExtension), ErasureRecordSerializer.ComputeHash(ErasureRecordSerializer.SerializeCanonical(record)));
                });
            }

            var (stamped, failure) = RecordTimestamping.StampPending(folder, new HttpTimestampAuthority(AuthorityUrl));

            Assert.Null(failure);
            Assert.Equal(2, stamped.Count);
            Assert.All(stamped, file => Assert.Equal(RecordTimestampState.Unverifiable, ErasureRecordVerifier.Verify(File.ReadAllBytes(file)).Timestamp!.State));
            Assert.Empty(chain.Verify().Gaps);
            Assert.Empty(RecordTimestamping.StampPending(folder, new HttpTimestampAuthority(AuthorityUrl)).Stamped);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void An_authority_that_cannot_be_reached_leaves_the_record_signed_and_says_why()
    {
        var sealer = new CmsErasureRecordSealer(new EphemeralSigningKeyProvider(EphemeralSigningKeyProvider.WithoutService),
            timestamps: () => new HttpTimestampAuthority(new Uri("http://127.0.0.1:9/"), TimeSpan.FromSeconds(5)));

        var seal = sealer.Seal(RecordSamples.Record());

        Assert.Equal(".oose", seal.FileExtension);
        Assert.NotNull(seal.TimestampError);
        Assert.Equal(RecordSignatureState.Valid, ErasureRecordVerifier.Verify(seal.Content).State);
        Assert.Equal(RecordTimestampState.None, ErasureRecordVerifier.Verify(seal.Content).Timestamp!.State);
    }

    [Fact]
    public void A_token_moved_to_another_signature_is_invalid()
    {
        var identity = new EphemeralSigningKeyProvider(EphemeralSigningKeyProvider.WithoutService).GetSigningIdentity();
        var first = RecordTimestamping.AddTimestamp(
            RecordCms.Sign(ErasureRecordSerializer.SerializeCanonical(RecordSamples.Record()), identity, DateTime.UtcNow),
            new HttpTimestampAuthority(AuthorityUrl));
        var other = RecordCms.Sign(ErasureRecordSerializer.SerializeCanonical(RecordSamples.Record()), identity, DateTime.UtcNow);

        var firstCms = new System.Security.Cryptography.Pkcs.SignedCms();
        firstCms.Decode(first);
        var otherCms = new System.Security.Cryptography.Pkcs.SignedCms();
        otherCms.Decode(other);
        var token = firstCms.SignerInfos[0].UnsignedAttributes[0].Values[0];
        otherCms.SignerInfos[0].AddUnsignedAttribute(new System.Security.Cryptography.AsnEncodedData(RecordTimestamping.TokenOid, token.RawData));

        var check = ErasureRecordVerifier.Verify(otherCms.Encode());

        Assert.Equal(RecordTimestampState.Invalid, check.Timestamp!.State);
        Assert.False(check.HasValidTimestamp);
    }
}
