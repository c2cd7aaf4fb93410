using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.ResetForSale;

namespace MelsaRa.SafeErase.Tests.Records;

/// <summary>The record of a reset for sale: completed in WinRE, signed with the order's key, authorized by the installation.</summary>
public class ResetRecordTests
{
    private static readonly DateTime Prepared = new(2026, 12, 10, 8, 0, 0, DateTimeKind.Utc);

    private static (ErasureRecord Record, ResetJob Job) Completed(RecordSigningIdentity? installation)
    {
        var (authorization, recordKey) = ResetAuthorization.Create(Guid.NewGuid(), "PC1", Prepared, installation);
        var job = new ResetJob
        {
            ComputerName = "PC1",
            CreatedUtc = Prepared,
            WindowsBefore = "Windows 11 Pro 10.0.22631",
            ResetMethod = "RemoveEverything",
            Authorization = authorization is null ? null : Convert.ToBase64String(authorization),
            RecordKey = Convert.ToBase64String(recordKey)
        };
        var sample = RecordSamples.Record();
        var template = ResetRecord.CreateTemplate(Guid.NewGuid(), Prepared, sample.Product, sample.Host, sample.Operator, job.WindowsBefore);
        var outcome = new ResetOutcome(Prepared.AddMinutes(5), Prepared.AddMinutes(50), Completed: true, @"C:\", "NTFS", 256_000_000_000,
            IsSsd: true, 180_000_000_000, [], ResetRecord.TrimDeleteNotification);
        return (ResetRecord.Complete(template, job, outcome), job);
    }

    [Fact]
    public void A_reset_record_signed_with_the_order_key_verifies_with_its_authorizer()
    {
        var installation = new EphemeralSigningKeyProvider("installation").GetSigningIdentity();
        var (record, job) = Completed(installation);

        var check = ErasureRecordVerifier.Verify(ResetRecord.Sign(record, job, Prepared.AddMinutes(50)));

        Assert.Equal(RecordSignatureState.Valid, check.State);
        Assert.Equal(RecordStatus.Success, check.Record!.Job.Status);
        Assert.Equal(RecordMediaType.SSD, check.Record.Targets.Single().MediaType);
        Assert.Equal(VerificationResult.Passed, check.Record.Targets.Single().Verification!.Result);
        Assert.Equal(installation.Certificate.Thumbprint, check.ResetAuthorizer!.Thumbprint);
        Assert.StartsWith(ErasureRecordChain.RecordFilePrefix, ResetRecord.FileName(record));
    }

    [Fact]
    public void An_authorization_of_another_key_names_no_authorizer()
    {
        var installation = new EphemeralSigningKeyProvider("installation").GetSigningIdentity();
        var (record, job) = Completed(installation);
        var (_, otherJob) = Completed(installation);
        job.RecordKey = otherJob.RecordKey;

        var check = ErasureRecordVerifier.Verify(ResetRecord.Sign(record, job, Prepared.AddMinutes(50)));

        Assert.Equal(RecordSignatureState.Valid, check.State);
        Assert.Null(check.ResetAuthorizer);
    }
}
