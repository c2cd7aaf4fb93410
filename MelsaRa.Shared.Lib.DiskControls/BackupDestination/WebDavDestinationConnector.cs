using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Tests whether a saved WebDAV backup destination is reachable, isolated from the UI. A single <c>PROPFIND</c> with
/// <c>Depth: 0</c> answers both "is the address right" and "is it reachable", and is safe on collections, files and
/// servers where WebDAV clients disagree about <c>HEAD</c>. <c>207 Multi-Status</c> counts as success; any other
/// 2xx is also treated as reachable, since the probe only needs to know the path resolves.
/// </summary>
/// <remarks>The password is never returned, logged or stored here.</remarks>
public static class WebDavDestinationConnector
{
  /// <summary>Minimal, valid <c>PROPFIND</c> body an old server accepts against a known resource.</summary>
  private const string PropFindBody =
    "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
    "<D:propfind xmlns:D=\"DAV:\"><D:prop><D:resourcetype/></D:prop></D:propfind>";

  /// <summary>Requests quota information without downloading any directory contents.</summary>
  private const string QuotaPropFindBody =
    "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
    "<D:propfind xmlns:D=\"DAV:\"><D:prop>" +
    "<D:quota-available-bytes/><D:quota-used-bytes/>" +
    "</D:prop></D:propfind>";

  /// <summary>Default request timeout.</summary>
  public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

  /// <summary>
  /// Builds the destination URI for a WebDAV root. The server URL, port and remote folder live in one place
  /// across the editor, the default settings, the tile list and the connection tests.
  /// Thin UI-facing adapter; production logic lives in <see cref="BackupDestinationUri"/> (Base).
  /// </summary>
  public static string BuildDestinationUri(string serverUrl, string port, bool useSsl, string basePath) =>
    BackupDestinationUri.BuildWebDavUri(serverUrl, port, useSsl, basePath);

  /// <summary>
  /// Seam for the runtime write/read/delete proof. Forwards to
  /// <see cref="DestinationProbe"/> over the micro-provider <see cref="WebDavFileStore"/>:
  /// the preflight answers whether a destination would actually accept a write, not only whether its address
  /// resolves.
  /// </summary>
  /// <param name="serverUrl">Server URL or host.</param>
  /// <param name="port">Optional port.</param>
  /// <param name="useSsl">Whether SSL is used.</param>
  /// <param name="basePath">Remote base folder.</param>
  /// <param name="username">Account name.</param>
  /// <param name="password">Account password (not retained).</param>
  /// <param name="cancellationToken">Cancels the request.</param>
  /// <returns>The outcome expressed in destination terms.</returns>
  public static Task<DestinationConnectionResult> TestAccessAsync(string serverUrl, string port, bool useSsl, string basePath,
    string username, string password, CancellationToken cancellationToken = default)
  {
    var destinationUri = BuildDestinationUri(serverUrl, port, useSsl, basePath);
    if (destinationUri.Length == 0)
      return Task.FromResult(DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration));
    var storage = new StorageEndpoint
    {
      Kind = "webdav",
      Location = destinationUri,
      UseSsl = useSsl,
      UserName = username?.Trim() ?? string.Empty,
      Secret = password ?? string.Empty,
      Timeout = DefaultTimeout,
      TransientRetries = 0
    };
    return Task.Run(() =>
    {
      try
      {
        using var store = new WebDavFileStore(storage);
        return DestinationConnectionResult.FromProbe(DestinationProbe.Run(store, cancellationToken),
          DestinationConnectionFailure.PathNotFound);
      }
      catch (Exception ex) when (ex is ArgumentException or UriFormatException)
      {
        return DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration);
      }
      catch (OperationCanceledException)
      {
        return DestinationConnectionResult.Failed(DestinationConnectionFailure.Timeout);
      }
    }, CancellationToken.None);
  }

  /// <summary>Tests a saved WebDAV destination using the password entered once in the settings dialog.</summary>
  public static Task<DestinationConnectionResult> TestConnectionAsync(BackupDestination destination, string password,
    CancellationToken cancellationToken = default)
  {
    if (destination is null) throw new ArgumentNullException(nameof(destination));
    return TestConnectionAsync(destination.WebDavServerUrl, destination.WebDavPort, destination.WebDavUseSsl,
      destination.WebDavBasePath, destination.WebDavUsername, password, cancellationToken);
  }

  /// <summary>
  /// Tests a WebDAV server using the exact same inputs the editor holds right now, so the test reflects the
  /// values being typed instead of whatever was persisted last time.
  /// </summary>
  /// <param name="serverUrl">
  /// Server URL or host. May already carry a scheme (<c>http://</c>/<c>https://</c>); that wins over
  /// <paramref name="useSsl"/>.
  /// </param>
  /// <param name="port">Optional port; blank means the scheme default.</param>
  /// <param name="useSsl">Whether the connection uses SSL; decides the scheme when none is typed.</param>
  /// <param name="basePath">Remote folder inside the WebDAV root; blank targets the root itself.</param>
  /// <param name="username">WebDAV account name.</param>
  /// <param name="password">WebDAV account password. Never stored, logged or trimmed beyond a null guard.</param>
  /// <param name="cancellationToken">Cancels the request.</param>
  /// <returns>Success, or the most specific failure that could be determined.</returns>
  public static async Task<DestinationConnectionResult> TestConnectionAsync(string serverUrl, string port, bool useSsl,
    string basePath, string username, string password, CancellationToken cancellationToken = default)
  {
    var destinationUri = BuildDestinationUri(serverUrl, port, useSsl, basePath);
    if (destinationUri.Length == 0)
      return DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration);

    try
    {
      using var handler = new HttpClientHandler
      {
        // A null callback means the platform performs standard chain, name and revocation validation.
        Credentials = new NetworkCredential(username?.Trim() ?? string.Empty, password ?? string.Empty),
        ServerCertificateCustomValidationCallback = null
      };
      using var client = new HttpClient(handler) { Timeout = DefaultTimeout };
      using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), destinationUri);
      request.Headers.Add("Depth", "0");
      request.Content = new StringContent(PropFindBody, Encoding.UTF8, "application/xml");

      using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
      if (response.StatusCode == HttpStatusCode.MultiStatus || response.IsSuccessStatusCode)
        return DestinationConnectionResult.Ok();
      return response.StatusCode switch
      {
        HttpStatusCode.Unauthorized => DestinationConnectionResult.Failed(DestinationConnectionFailure
          .AuthenticationFailed),
        HttpStatusCode.Forbidden => DestinationConnectionResult.Failed(DestinationConnectionFailure
          .AuthenticationFailed),
        HttpStatusCode.NotFound => DestinationConnectionResult.Failed(DestinationConnectionFailure.PathNotFound),
        _ => DestinationConnectionResult.Failed(DestinationConnectionFailure.Unknown)
      };
    }
    catch (Exception ex)
    {
      return DestinationConnectionResult.FromException(ex);
    }
  }

  /// <summary>
  /// Reads quota for a saved WebDAV destination using the password entered in the editor.
  /// The password is neither stored nor logged; callers must pass the current editor value.
  /// </summary>
  /// <param name="destination">WebDAV destination whose connection details should be queried.</param>
  /// <param name="password">Password from the current editor field.</param>
  /// <param name="cancellationToken">Cancels the request.</param>
  /// <returns>Quota information, or <see langword="null"/> when the server does not expose it.</returns>
  public static Task<DestinationCapacity> TryGetCapacityAsync(BackupDestination destination, string password,
    CancellationToken cancellationToken = default)
  {
    if (destination is null) throw new ArgumentNullException(nameof(destination));

    return TryGetCapacityAsync(
      destination.WebDavServerUrl,
      destination.WebDavPort,
      destination.WebDavUseSsl,
      destination.WebDavBasePath,
      destination.WebDavUsername,
      password,
      cancellationToken);
  }

  /// <summary>
  /// Reads quota for the exact WebDAV values currently shown in the editor.
  /// Any IO exception, authentication failure, timeout or unsupported server returns <see langword="null"/>
  /// instead of an error.
  /// </summary>
  public static async Task<DestinationCapacity> TryGetCapacityAsync(string serverUrl, string port, bool useSsl,
    string basePath, string username, string password, CancellationToken cancellationToken = default)
  {
    var destinationUri = BuildDestinationUri(serverUrl, port, useSsl, basePath);
    if (destinationUri.Length == 0) return null;

    try
    {
      using var handler = new HttpClientHandler
      {
        Credentials = new NetworkCredential(username?.Trim() ?? string.Empty, password ?? string.Empty)
      };
      using var client = new HttpClient(handler) { Timeout = DefaultTimeout };
      using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), destinationUri);
      request.Headers.Add("Depth", "0");
      request.Content = new StringContent(QuotaPropFindBody, Encoding.UTF8, "application/xml");

      using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
      if (response.StatusCode != HttpStatusCode.MultiStatus && !response.IsSuccessStatusCode) return null;

      return ParseQuota(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
    }
    catch
    {
      return null;
    }
  }

  private static DestinationCapacity ParseQuota(string xml)
  {
    if (string.IsNullOrWhiteSpace(xml)) return null;

    XDocument document;
    try 
    {
      document = XDocument.Parse(xml);
    }
    catch (XmlException)
    {
      return null;
    }

    var available = FindLongValue(document, "quota-available-bytes");
    var used = FindLongValue(document, "quota-used-bytes");
    if (available is null or < 0 || used is null or < 0) return null;

    var total = used.Value + available.Value;
    if (total <= 0) return null;
    return new DestinationCapacity(total, available.Value);
  }

  private static long? FindLongValue(XDocument document, string localName)
  {
    foreach (var element in document.Descendants())
    {
      if (!string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase)) continue;
      if (long.TryParse(element.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        return value;
    }

    return null;
  }
}
