using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;

namespace MelsaRa.SafeErase.Tests.Records;

/// <summary>
/// Records completed the way ErasureRecordRecorder completes one (its Finish and SealAndStore): numbered and linked by the
/// chain of the store's folder, sealed, stored; then verified as the command line's `verify` does (ReportVerification).
/// </summary>
public sealed class RecordChainTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("melsara-records-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static IErasureRecordSealer CmsSealer() => new CmsErasureRecordSealer(new EphemeralSigningKeyProvider(EphemeralSigningKeyProvider.WithoutService));

    /// <summary>The recorder's completion: the chain hands out number and link, the sealed record is stored.</summary>
    private static ErasureRecordResult Complete(ErasureRecordChain chain, ErasureRecordStore store, IErasureRecordSealer sealer, ErasureRecord record)
    {
        store.EnsureFolder();
        return chain.Append(link =>
        {
            record.Sequence = link.Sequence;
            record.PreviousRecordHash = link.PreviousHash;
            var seal = sealer.Seal(record);
            var path = store.Save(record, seal.Content, seal.FileExtension);
            return (new ErasureRecordResult(record.RecordId, seal.FileExtension, seal.Content, path, null, seal.Error, seal.TimestampError),
                ErasureRecordSerializer.ComputeHash(ErasureRecordSerializer.SerializeCanonical(record)));
        });
    }

    private (ErasureRecordStore Store, ErasureRecordChain Chain, List<ErasureRecordResult> Results) CompleteRecords(IErasureRecordSealer sealer, int count)
    {
        var store = new ErasureRecordStore(_folder);
        var chain = new ErasureRecordChain(store);
        var results = Enumerable.Range(0, count).Select(_ => Complete(chain, store, sealer, RecordSamples.Record())).ToList();
        return (store, chain, results);
    }

    [Fact]
    public void A_completed_record_is_signed_stored_and_chained_and_verifies_as_valid()
    {
        var (_, chain, results) = CompleteRecords(CmsSealer(), 2);

        Assert.All(results, result =>
        {
            Assert.Equal(".oose", result.FileExtension);
            Assert.Null(result.SigningError);
            Assert.StartsWith(ErasureRecordChain.RecordFilePrefix, Path.GetFileName(result.StorePath));
        });
        var report = chain.Verify();
        Assert.Empty(report.Gaps);
        Assert.Equal(2, report.LastSequence);
        Assert.Equal(report.Elements[0].Hash, report.Elements[1].PreviousHash);

        var outcome = ReportVerification.EvaluateRecord(File.ReadAllBytes(results[1].StorePath), report);

        Assert.Equal(ReportSignatureState.ValidWithoutTimestamp, outcome.State);
        Assert.Equal(ChainState.Intact, outcome.Chain);
        Assert.Equal(results[1].RecordId, outcome.Check.Record!.RecordId);
        Assert.Equal(RecordSigningKeyStorage.Ephemeral, outcome.Check.SignerInfo!.Storage);
    }

    [Fact]
    public void An_unsigned_record_is_chained_by_the_hash_of_its_canonical_form()
    {
        var (_, chain, results) = CompleteRecords(new JsonErasureRecordSealer(), 2);

        var report = chain.Verify();
        var outcome = ReportVerification.EvaluateRecord(File.ReadAllBytes(results[0].StorePath), report);

        Assert.Empty(report.Gaps);
        Assert.Equal(ReportSignatureState.UnsignedRecord, outcome.State);
        Assert.Equal(ChainState.Intact, outcome.Chain);
    }

    [Fact]
    public void A_changed_byte_is_found_as_changed()
    {
        var (_, chain, results) = CompleteRecords(CmsSealer(), 1);
        var bytes = File.ReadAllBytes(results[0].StorePath);
        var name = System.Text.Encoding.UTF8.GetBytes("salary.xlsx");
        var at = bytes.AsSpan().IndexOf(name);
        bytes[at] = (byte)'S';
        File.WriteAllBytes(results[0].StorePath, bytes);

        var report = chain.Verify();
        var outcome = ReportVerification.EvaluateRecord(bytes, report);

        Assert.Equal(RecordSignatureState.Invalid, outcome.Check.State);
        Assert.Equal(ReportSignatureState.Changed, outcome.State);
        Assert.Contains(1L, report.Gaps);
    }

    [Fact]
    public void A_missing_chain_element_is_found_as_a_gap()
    {
        var (_, chain, results) = CompleteRecords(CmsSealer(), 3);
        File.Delete(results[1].StorePath);

        var report = chain.Verify();

        Assert.Equal([2L], report.Gaps);
        Assert.Equal(ReportSignatureState.ChainGap, ReportVerification.EvaluateRecord(File.ReadAllBytes(results[2].StorePath), report).State);
        Assert.Equal(ReportSignatureState.ValidWithoutTimestamp, ReportVerification.EvaluateRecord(File.ReadAllBytes(results[0].StorePath), report).State);
    }

    [Fact]
    public void A_record_deleted_with_a_deletion_note_leaves_no_gap()
    {
        var (store, chain, results) = CompleteRecords(CmsSealer(), 2);
        var deleted = File.ReadAllBytes(results[0].StorePath);
        var sealer = CmsSealer();

        // ErasureRecordRecorder.DeleteRecord: the note takes the next number, the record's file is erased.
        chain.Append(link =>
        {
            var element = chain.FindRecord(results[0].RecordId)!;
            var note = new ErasureRecordDeletionNote
            {
                NoteId = Guid.NewGuid(),
                Sequence = link.Sequence,
                PreviousRecordHash = link.PreviousHash,
                DeletedRecordId = results[0].RecordId,
                DeletedSequence = element.Sequence,
                DeletedRecordHash = element.Hash,
                DeletedUtc = DateTime.UtcNow,
                Account = @"PC\erik",
                Product = RecordSamples.Record().Product,
                Host = RecordSamples.Record().Host,
            };
            var seal = sealer.Seal(note);
            store.Save(note, seal.Content, seal.FileExtension);
            File.Delete(element.Path!);
            return (note, ErasureRecordSerializer.ComputeHash(ErasureRecordSerializer.SerializeCanonical(note)));
        });

        var report = chain.Verify();
        var outcome = ReportVerification.EvaluateRecord(deleted, report);

        Assert.Empty(report.Gaps);
        Assert.Contains(report.Elements, element => element.Kind == ChainElementKind.DeletionNote && element.DeletedRecordId == results[0].RecordId);
        Assert.Equal(ChainState.Deleted, outcome.Chain);
        Assert.Equal(ReportSignatureState.ValidWithoutTimestamp, outcome.State);
    }
}
