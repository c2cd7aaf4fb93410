using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.SafeErase.Tests.Storage;

/// <summary>
/// The servers .ci/run starts (tests/servers/serve.js): s3rver and webdav-server, at the addresses the environment
/// names, else on this machine at their default ports.
/// </summary>
internal static class TestServers
{
    public const string Bucket = "melsara-test";

    public static string S3Url => Environment.GetEnvironmentVariable("MELSARA_TEST_S3_URL") ?? "http://127.0.0.1:4568";
    public static string WebDavUrl => Environment.GetEnvironmentVariable("MELSARA_TEST_WEBDAV_URL") ?? "http://127.0.0.1:1900";

    public static StorageEndpoint S3(string bucket = Bucket, string accessKey = "S3RVER") => new()
    {
        Kind = "s3",
        Location = S3Url,
        BucketName = bucket,
        UserName = accessKey,
        Secret = "S3RVER",
        Timeout = TimeSpan.FromSeconds(15),
        TransientRetries = 0
    };

    public static StorageEndpoint WebDav(string folder = "", string password = "melsara") => new()
    {
        Kind = "webdav",
        Location = WebDavUrl.TrimEnd('/') + "/" + folder,
        UserName = "melsara",
        Secret = password,
        Timeout = TimeSpan.FromSeconds(15),
        TransientRetries = 0
    };

    public static string ReadAll(IFileStore store, string path)
    {
        using var stream = store.OpenRead(path);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
