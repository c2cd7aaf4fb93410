/*
 * Describes, as JSON, which key signs erasure records and the current signing settings. Of builds
 * this description. Only a CmsErasureRecordSealer yields a signer, obtained by asking its key
 * provider for an identity. The listed exception types become the note; any other exception
 * propagates. ToJson and FromJson share one set of options, so enums travel as names both ways.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// The key that erasure records are signed with and the signing settings, as JSON.
/// </summary>
public sealed class RecordSigningStatus
{
    [JsonPropertyName("signer")]
    public RecordSigningInfo? Signer { get; init; }

    [JsonPropertyName("note")]
    public string Note { get; init; }

    [JsonPropertyName("companyCertificate")]
    public string? CompanyCertificate { get; init; }

    [JsonPropertyName("companyCertificateByPolicy")]
    public bool CompanyCertificateByPolicy { get; init; }

    [JsonPropertyName("timestampEnabled")]
    public bool TimestampEnabled { get; init; }

    [JsonPropertyName("timestampUrl")]
    public string? TimestampUrl { get; init; }

    [JsonPropertyName("timestampByPolicy")]
    public bool TimestampByPolicy { get; init; }

    /// <summary>
    /// JsonStringEnumConverter writes enum values by name instead of number.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    public static RecordSigningStatus? FromJson(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            // The JSON text "null" also yields null here.
            return JsonSerializer.Deserialize<RecordSigningStatus>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The key that the sealer signs with, and the signing settings. If the key cannot be
    /// read, the note holds the reason.
    /// </summary>
    public static RecordSigningStatus Of(
        IErasureRecordSealer sealer,
        ErasureRecordSigningSettings? settings = null)
    {
        RecordSigningInfo? signer = null;
        string note;
        // Any other sealer, including a null one, is reported as not signing and leaves Signer
        // null.
        if (sealer is not CmsErasureRecordSealer cms)
        {
            note = "Erasure records are not signed.";
        }
        else
        {
            try
            {
                // This can create a key or a certificate file, or throw when a certificate is
                // missing or invalid.
                RecordSigningIdentity identity = cms.Keys.GetSigningIdentity();
                signer = identity.ToInfo();
                note = identity.Note;
            }
            catch (Exception ex) when (ex is CryptographicException or InvalidOperationException or UnauthorizedAccessException or IOException)
            {
                note = ex.Message;
            }
        }

        // With no settings, the URL and certificate fields are null and every flag is false.
        return new RecordSigningStatus
        {
            Signer = signer,
            Note = note,

            CompanyCertificate = settings?.EffectiveCertificate,
            CompanyCertificateByPolicy = settings?.IsCertificateSetByPolicy ?? false,
            TimestampEnabled = settings?.TimestampingEnabled ?? false,
            TimestampUrl = settings?.TimestampUrlSetting,
            TimestampByPolicy = settings?.IsTimestampSetByPolicy ?? false,
        };
    }
}
