using System.Security.Cryptography;
using System.Text.Json;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// The key the erase module signs the record of a reset with, and the authorization of the run: the run, the
/// computer, the time and the public part of that key, signed with this installation's signing key.
/// </summary>
public static class ResetAuthorization
{
    /// <summary>
    /// A new record key (PKCS#8) and, with a signer, the authorization of the run (CMS); without one, null.
    /// </summary>
    public static (byte[]? Authorization, byte[] RecordKey) Create(Guid runId, string computerName, DateTime createdUtc,
        RecordSigningIdentity? signer)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var recordKey = key.ExportPkcs8PrivateKey();
        if (signer == null)
        {
            return (null, recordKey);
        }

        var content = JsonSerializer.SerializeToUtf8Bytes(new
        {
            runId = runId.ToString("D"),
            computerName,
            createdUtc,
            recordKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())
        });
        return (RecordCms.Sign(content, signer, createdUtc), recordKey);
    }
}
