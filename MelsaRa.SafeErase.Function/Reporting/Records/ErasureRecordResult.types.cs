namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// Everything the new erasure record produces in the report directory: the signed record, and -
/// when the signing chain fails - the plain record as a clearly marked fallback.
/// </summary>
/// <param name="RecordId">also contained in the root of the record.</param>
/// <param name="StorePath"><see langword="null"/> when storing fails.</param>
/// <param name="StoreError">why storing failed.</param>
/// <param name="SigningError">why the exchange copy is the plain <c>.json</c>.</param>
/// <param name="TimestampError">a non-fatal loss of the trusted time stamp.</param>
public sealed record ErasureRecordResult(
    Guid RecordId,
    string FileExtension,
    byte[] Content,
    string StorePath,
    string? StoreError = null,
    string? SigningError = null,
    string? TimestampError = null)
{
    /// <summary>
    /// The extension of the signed record.
    /// </summary>
    public const string SignedExtension = ".oose";

    /// <summary>Whether a report file has one of the extensions this could have written.</summary>
    public static bool IsKnownExtension(string extension)
        => string.Equals(extension, SignedExtension, StringComparison.OrdinalIgnoreCase)
           || string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase);

    /// <summary>The location <see cref="WriteCopyNextTo"/> would write.</summary>
    public string GetCopyPath(string reportPath) => Path.ChangeExtension(reportPath, FileExtension);

    /// <summary>A copy of the record next to the report.</summary>
    public string WriteCopyNextTo(string reportPath)
    {
        // ChangeExtension replaces only the last extension: "job.report.pdf" gives
        // "job.report.oose", or ".json" for the fallback, and a path without an extension gains
        // one.
        var path = GetCopyPath(reportPath);
        // An existing file at that path is overwritten, so calling this again replaces the earlier
        // copy.
        File.WriteAllBytes(path, Content);
        return path;
    }
}
