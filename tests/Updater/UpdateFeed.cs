using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace MelsaRa.SafeErase.Tests.Updater;

// The update feed .ci/run serves: http-server over HTTPS on 127.0.0.1 from a directory the tests publish into,
// with a self-signed certificate that only this client trusts (pinned).
public sealed class UpdateFeed : IDisposable
{
    private static readonly string Tmp = Path.GetTempPath();

    public static Uri BaseUri { get; } = new(Environment.GetEnvironmentVariable("UPDATE_FEED_TEST_URL") ?? "https://127.0.0.1:47443/");

    private static readonly string Root = Environment.GetEnvironmentVariable("UPDATE_FEED_TEST_ROOT") ?? Path.Combine(Tmp, "melsara-update-feed");

    private static readonly string CertificatePath = Environment.GetEnvironmentVariable("UPDATE_FEED_TEST_CERT") ?? Path.Combine(Tmp, "melsara-update-feed-tls", "cert.pem");

    public static string ThisMachine { get; } = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    public Guid ProductId { get; } = Guid.NewGuid();

    public HttpClient Client { get; }

    public UpdateFeed()
    {
        byte[] pinned = X509Certificate2.CreateFromPem(File.ReadAllText(CertificatePath)).RawData;
        Client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate != null && certificate.RawData.AsSpan().SequenceEqual(pinned),
        });
    }

    // Publishes version with one package for this machine; sha256/size default to the package's own.
    public void Publish(string version, byte[] package, string? sha256 = null, long? size = null)
    {
        string product = Path.Combine(Root, "v1", ProductId.ToString("D"));
        string folder = Path.Combine(product, version, ThisMachine);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "Tool.exe"), package);
        var manifest = new
        {
            schemaVersion = 1,
            version,
            styleName = "Portable",
            changelog = "https://www.oo-software.com/changes",
            packages = new[] { new { architecture = ThisMachine, fileName = "Tool.exe", size = size ?? package.Length, sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(package)) } },
        };
        File.WriteAllBytes(Path.Combine(product, "manifest.json"), JsonSerializer.SerializeToUtf8Bytes(manifest));
    }

    public void Dispose()
    {
        Client.Dispose();
        string product = Path.Combine(Root, "v1", ProductId.ToString("D"));
        if (Directory.Exists(product)) Directory.Delete(product, true);
    }
}
