using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;

namespace MelsaRa.SafeErase.Function.Reporting
{
    /// <summary>The verdict on a report's erasure record: the check of the record, the verdict, and its state in the chain.</summary>
    /// <param name="Check">The check of the record file.</param>
    /// <param name="State">The verdict.</param>
    /// <param name="Chain">The record's state in the chain; null when the chain was not checked.</param>
    public sealed record ReportVerificationResult(RecordSignatureCheck Check, ReportSignatureState State, ChainState? Chain);

    /// <summary>
    /// Verifies a report through its erasure record: the record file beside the report, its signature, and its place in the chain.
    /// </summary>
    public static class ReportVerification
    {
        /// <summary>The erasure record beside an XML report: the signed .oose, else the unsigned .json; null when neither exists.</summary>
        public static string? FindRecord(string reportPath)
        {
            foreach (string extension in new[] { ".oose", ".json" })
            {
                string path = Path.ChangeExtension(reportPath, extension);
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Judges a record file: changed when it does not match its signature or its entry in the chain, a gap when the chain misses a
        /// record, unsigned, or valid with or without a valid time stamp.
        /// </summary>
        /// <param name="content">The record file.</param>
        /// <param name="chain">The chain of this computer; null when it cannot be checked.</param>
        public static ReportVerificationResult EvaluateRecord(byte[] content, ErasureRecordChainReport? chain)
        {
            RecordSignatureCheck check = ErasureRecordVerifier.Verify(content);
            ChainState? chainState = chain is not null && check.Record is { } record && check.ContentHash is { } hash
                ? chain.StateOf(record, hash)
                : null;

            ReportSignatureState state =
                check.State == RecordSignatureState.Invalid || check.Record is null || chainState == ChainState.Changed ? ReportSignatureState.Changed
                : chainState == ChainState.Gap ? ReportSignatureState.ChainGap
                : check.State == RecordSignatureState.Unsigned ? ReportSignatureState.UnsignedRecord
                : check.HasValidTimestamp ? ReportSignatureState.Valid
                : ReportSignatureState.ValidWithoutTimestamp;

            return new ReportVerificationResult(check, state, chainState);
        }
    }
}
