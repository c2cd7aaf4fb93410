/*
 * Represents the outcome of testing a backup destination as a success flag plus a failure
 * category, and turns it into a localized message for display. Results are built by Ok and Failed,
 * from a storage probe outcome through FromProbe, or from a thrown exception through
 * FromException. Every failure path goes through Failed, so a failed result never carries None.
 * Message is recomputed on each read from Success, Region and Failure.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading.Tasks;

using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// The positional constructor does not check that Success and Failure agree; Ok and Failed keep
/// them consistent.
/// </summary>
public sealed record DestinationConnectionResult(bool Success, DestinationConnectionFailure Failure)
{
    /// <summary>
    /// Only the success message uses Region; FromProbe stores null instead of an empty string, so
    /// Message falls back to the text without a region.
    /// </summary>
    public string? Region { get; init; }

    /// <summary>
    /// Copied from the probe as is; Message does not use it.
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>
    /// A success with a Region passes it as the single format argument under the current culture; a
    /// failure not listed here, such as None, Unknown or InvalidConfiguration, gets the generic
    /// failure text.
    /// </summary>
    public string Message => this.Success
        ? string.IsNullOrEmpty(this.Region)
            ? Properties.Resources.BackupDestinations_ConnectionSuccessful
            : string.Format(CultureInfo.CurrentCulture, Properties.Resources.BackupDestinations_ConnectionSuccessful_Region, this.Region)
        : this.Failure switch
        {
            DestinationConnectionFailure.Timeout => Properties.Resources.BackupDestinations_ConnectionFailed_Timeout,
            DestinationConnectionFailure.AuthenticationFailed => Properties.Resources.BackupDestinations_ConnectionFailed_AuthFailed,
            DestinationConnectionFailure.HostUnreachable => Properties.Resources.BackupDestinations_ConnectionFailed_HostUnreachable,
            DestinationConnectionFailure.CertificateError => Properties.Resources.BackupDestinations_ConnectionFailed_CertificateError,
            DestinationConnectionFailure.BucketNotFound => Properties.Resources.BackupDestinations_ConnectionFailed_BucketNotFound,
            DestinationConnectionFailure.NoWritePermission => Properties.Resources.BackupDestinations_ConnectionFailed_NoWritePermission,
            DestinationConnectionFailure.QuotaExceeded => Properties.Resources.BackupDestinations_ConnectionFailed_QuotaExceeded,
            DestinationConnectionFailure.PathNotFound => Properties.Resources.BackupDestinations_ConnectionFailed_PathNotFound,
            _ => Properties.Resources.BackupDestinations_ConnectionFailed
        };

    /// <summary>
    /// Failure is None here, with Region and Detail left null.
    /// </summary>
    public static DestinationConnectionResult Ok() => new(true, DestinationConnectionFailure.None);

    /// <summary>
    /// Passing None becomes Unknown, so that a failed result never reports None.
    /// </summary>
    public static DestinationConnectionResult Failed(DestinationConnectionFailure failure) =>
        new(false, failure == DestinationConnectionFailure.None ? DestinationConnectionFailure.Unknown : failure);

    /// <summary>
    /// Maps a Base probe outcome onto the UI outcome. The caller supplies the failure for
    /// "absent", which deliberately differs per destination: absence is sometimes the answer
    /// a test was asking for and sometimes a genuine problem (see Base's DestinationProbeResult).
    /// </summary>
    public static DestinationConnectionResult FromProbe(
        DestinationProbeResult probe,
        DestinationConnectionFailure notFound)
    {
        // For example, NotFound with notFound set to BucketNotFound yields the bucket message,
        // while notFound set to None yields a success; unlisted probe values become Unknown.
        DestinationConnectionFailure failure = probe.Failure switch
        {
            DestinationProbeFailure.None => DestinationConnectionFailure.None,
            DestinationProbeFailure.Timeout => DestinationConnectionFailure.Timeout,
            DestinationProbeFailure.Unreachable => DestinationConnectionFailure.HostUnreachable,
            DestinationProbeFailure.CertificateError => DestinationConnectionFailure.CertificateError,
            DestinationProbeFailure.AuthenticationFailed => DestinationConnectionFailure.AuthenticationFailed,
            DestinationProbeFailure.NotFound => notFound,
            DestinationProbeFailure.NoWritePermission => DestinationConnectionFailure.NoWritePermission,
            DestinationProbeFailure.QuotaExceeded => DestinationConnectionFailure.QuotaExceeded,
            _ => DestinationConnectionFailure.Unknown
        };

        // The with expression copies the new result and sets Region even on failure, though
        // Message shows it only on success.
        return (failure == DestinationConnectionFailure.None ? Ok() : Failed(failure))
            with { Region = string.IsNullOrEmpty(probe.Region) ? null : probe.Region, Detail = probe.Detail };
    }

    /// <summary>
    /// Maps a thrown exception to a result.
    /// </summary>
    internal static DestinationConnectionResult FromException(Exception exception) => exception switch
    {
        TaskCanceledException => Failed(DestinationConnectionFailure.Timeout),
        OperationCanceledException => Failed(DestinationConnectionFailure.Timeout),
        HttpRequestException httpException when httpException.InnerException is AuthenticationException =>
            Failed(DestinationConnectionFailure.CertificateError),
        HttpRequestException => Failed(DestinationConnectionFailure.HostUnreachable),
        UriFormatException => Failed(DestinationConnectionFailure.InvalidConfiguration),
        _ => Failed(DestinationConnectionFailure.Unknown)
    };
}
