using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Install;


/// <summary>
///   Fetches the package feed: the per-product <i>manifest.json</i> and the signed
///   tool packages a manifest lists.
/// </summary>
/// <remarks>
///   <para>
///     The feed lays a product out as
///     <c><i>base</i>/v1/{<i>productId</i>}/manifest.json</c>, and next to it
///     <c>{<i>version</i>}/{<i>architecture</i>}/<i>file</i></c>, every package checked
///     for size, SHA-256 and Authenticode signature.
///   </para>
///   <para>
///     <see cref="CheckAsync" /> reads the manifest and states what, if anything, the
///     installed version should become via <see cref="ToolUpdateCheck" />. The download
///     side - <see cref="DownloadPackageAsync" /> and <see cref="VerifyPackage" /> -
///     fetches and verifies a package into a staging directory and stops there;
///     applying it is a later step.
///   </para>
///   <para>
///     Only HTTPS downloads from the given domain are allowed
///     (<see cref="UpdateSource" />).
///   </para>
///   <para>
///     One instance serves many lookups: a shared <see cref="HttpClient" /> that is
///     never disposed.
///   </para>
/// </remarks>
public sealed class ToolManifestClient
{
   /// <summary>
   ///   The schema version this build understands; part of the feed path
   ///   (<c><i>base</i>/v1/...</c>).
   /// </summary>
   public const string SchemaPathSegment = "v1";


   /// <summary>
   ///   The file name of a product's manifest.
   /// </summary>
   public const string ManifestFileName = "manifest.json";


   /// <summary>
   ///   Where the feed lives if nothing else is given, over HTTPS.
   /// </summary>
   public static readonly Uri DefaultBaseUri = new("https://oolu3.oo-software.com/");


   private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromMinutes(5) };

   /// <summary>
   ///   The suffix a package download is staged under until it has been verified.
   /// </summary>
   private const string PartialSuffix = ".partial";

   /// <summary>
   ///   The size of one downloaded block.
   /// </summary>
   private const int CopyBufferSize = 80 * 1024;

   /// <summary>
   ///   The largest manifest that is accepted, in bytes.
   /// </summary>
   private const long MaximumManifestSize = 65536L;


   private readonly HttpClient _http;


   /// <summary>
   ///   Initializes a client for the default feed <see cref="DefaultBaseUri" />.
   /// </summary>
   public ToolManifestClient()
      : this(null, null, null, null)
   {
   }


   /// <summary>
   ///   Initializes a client for <paramref name="baseUri" />, which needs not end in a
   ///   slash.
   /// </summary>
   /// <param name="baseUri">
   ///   The feed's base. A manifest comes from
   ///   <c><i>base</i>/v1/{<i>productId</i>}/manifest.json</c>. Must be HTTPS within
   ///   <paramref name="allowedDomain" />; defaults to <see cref="DefaultBaseUri" />.
   /// </param>
   /// <param name="allowedDomain">
   ///   The domain every URL involved must be HTTPS in, defaulting to
   ///   <see cref="UpdateSource.DefaultAllowedDomain" />.
   /// </param>
   /// <param name="httpClient">
   ///   The client to fetch with instead of the built-in shared one (caller disposes).
   /// </param>
   /// <param name="userAgent">
   ///   The User-Agent every request sends, defaulting to
   ///   <see cref="LiveUpdateUserAgent.Default" />.
   /// </param>
   /// <exception cref="ArgumentException">
   ///   <paramref name="baseUri" /> is not absolute, or <paramref name="userAgent" /> is
   ///   not a well-formed product-token value.
   /// </exception>
   /// <exception cref="UntrustedUpdateSourceException">
   ///   <paramref name="baseUri" /> is not an allowed download source.
   /// </exception>
   public ToolManifestClient(Uri? baseUri, string? allowedDomain = null, HttpClient? httpClient = null, string? userAgent = null)
   {
      Uri resolvedBase = baseUri ?? DefaultBaseUri;

      if (!resolvedBase.IsAbsoluteUri)
      {
         throw new ArgumentException("The feed base URI must be absolute.", nameof(baseUri));
      }

      // A trailing slash makes the segment paths below attach as children instead of
      // replacing the last path segment.
      if (!resolvedBase.AbsoluteUri.EndsWith("/", StringComparison.Ordinal))
      {
         resolvedBase = new Uri(resolvedBase.AbsoluteUri + "/");
      }

      AllowedDomain = string.IsNullOrWhiteSpace(allowedDomain) ? UpdateSource.DefaultAllowedDomain : allowedDomain.Trim();
      UpdateSource.Validate(resolvedBase, AllowedDomain);

      BaseUri = resolvedBase;
      _http = httpClient ?? SharedHttpClient;

      string ua = string.IsNullOrWhiteSpace(userAgent) ? LiveUpdateUserAgent.Default : userAgent.Trim();

      if (!LiveUpdateUserAgent.IsValid(ua))
      {
         throw new ArgumentException($"'{ua}' is not a well-formed User-Agent value (product tokens and comments only, see RFC 9110 section 10.1.5).", nameof(userAgent));
      }

      UserAgent = ua;
   }


   /// <summary>
   ///   The message every request of this client sends: GET, from <see cref="UserAgent" />.
   /// </summary>
   private HttpRequestMessage CreateRequest(Uri uri)
   {
      HttpRequestMessage request = new(HttpMethod.Get, uri);
      request.Headers.UserAgent.ParseAdd(UserAgent);
      return request;
   }


   /// <summary>
   ///   The feed's base, normalized to end in a slash.
   /// </summary>
   public Uri BaseUri { get; }


   /// <summary>
   ///   The domain every URL involved must be HTTPS in.
   /// </summary>
   public string AllowedDomain { get; }


   /// <summary>
   ///   The User-Agent every request of this client sends: a product token per RFC 9110
   ///   section 10.1.5, defaulting to <see cref="LiveUpdateUserAgent.Default" />.
   /// </summary>
   public string UserAgent { get; }


   /// <summary>
   ///   The URL of one product's manifest: <c><i>base</i>/v1/{<i>productId</i>}/manifest.json</c>.
   /// </summary>
   /// <param name="productId">
   ///   The product's GUID.
   /// </param>
   /// <exception cref="ArgumentException">
   ///   <paramref name="productId" /> is empty - a tool without a GUID has no feed.
   /// </exception>
   public Uri GetManifestUri(Guid productId)
   {
      RequireProductId(productId);
      return new Uri(BaseUri, $"{SchemaPathSegment}/{productId:D}/{ManifestFileName}");
   }


   /// <summary>
   ///   The URL of one package: <c><i>base</i>/v1/{<i>productId</i>}/{<i>version</i>}/{<i>architecture</i>}/<i>file</i></c>,
   ///   with the file name escaped.
   /// </summary>
   /// <param name="productId">
   ///   The product's GUID.
   /// </param>
   /// <param name="manifest">
   ///   The product's manifest; its version is the version segment.
   /// </param>
   /// <param name="package">
   ///   One of the manifest's packages.
   /// </param>
   public Uri GetPackageUri(Guid productId, ToolManifest manifest, ToolPackage package)
   {
      RequireProductId(productId);
      RequirePackageOf(manifest, package);

      return new Uri(BaseUri, $"{SchemaPathSegment}/{productId:D}/{manifest.Version}/{package.ArchitectureName}/{Uri.EscapeDataString(package.FileName)}");
   }


   /// <summary>
   ///   Fetches and parses one product's manifest. Anything but a fetchable, parseable
   ///   manifest throws.
   /// </summary>
   /// <param name="productId">
   ///   The product's GUID.
   /// </param>
   /// <param name="cancellationToken">
   ///   Cancels in-flight HTTP operations.
   /// </param>
   /// <returns>
   ///   The manifest.
   /// </returns>
   /// <exception cref="UntrustedUpdateSourceException">
   ///   The manifest URL is not HTTPS in <see cref="AllowedDomain" />.
   /// </exception>
   /// <exception cref="HttpRequestException">
   ///   The manifest could not be downloaded (no connection, or no manifest for this
   ///   product - a 404 counts).
   /// </exception>
   /// <exception cref="ToolManifestException">
   ///   The manifest was downloaded but is not one (too large, or not a valid manifest).
   /// </exception>
   public async Task<ToolManifest> FetchManifestAsync(Guid productId, CancellationToken cancellationToken = default)
   {
      Uri uri = GetManifestUri(productId);

      UpdateSource.Validate(uri, AllowedDomain);

      Internals.Log?.Debug($"Tool feed: fetching manifest {uri}");

      using HttpRequestMessage request = CreateRequest(uri);
      using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

      response.EnsureSuccessStatusCode();

      if (response.Content.Headers.ContentLength is long announced && announced > MaximumManifestSize)
      {
         throw new ToolManifestException(ToolManifestError.TooLarge, $"Manifest at {uri} announces {announced} bytes, more than the {MaximumManifestSize} bytes a manifest may have.");
      }

      byte[] content;

      using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
      {
         byte[]? bounded = await ReadBoundedAsync(source, MaximumManifestSize, cancellationToken).ConfigureAwait(false);

         if (bounded == null)
         {
            throw new ToolManifestException(ToolManifestError.TooLarge, $"Manifest at {uri} is larger than the {MaximumManifestSize} bytes a manifest may have.");
         }

         content = bounded;
      }

      ToolManifest manifest = ToolManifest.Parse(content);

      Internals.Log?.Debug($"Tool feed: manifest for {productId:D}: {manifest}");

      return manifest;
   }


   /// <summary>
   ///   <see cref="FetchManifestAsync" />, but degrading: a manifest that cannot be
   ///   fetched or is not one yields <see langword="null" /> (logged; cancellation still
   ///   propagates).
   /// </summary>
   public async Task<ToolManifest?> TryFetchManifestAsync(Guid productId, CancellationToken cancellationToken = default)
   {
      try
      {
         return await FetchManifestAsync(productId, cancellationToken).ConfigureAwait(false);
      }
      catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
         throw;
      }
      catch (ToolManifestException exception)
      {
         // Reachable but not a manifest: worth saying, since it usually means a wrongly
         // built manifest.json rather than an absent one.
         Internals.Log?.Info($"Tool feed: manifest for {productId:D} rejected ({exception.Error}): {exception.Message}");
         return null;
      }
      catch (Exception exception)
      {
         Internals.Log?.Debug($"Tool feed: manifest for {productId:D} not available: {exception.Message}");
         return null;
      }
   }


   /// <summary>
   ///   Fetches a product's manifest and states what it means for a locally installed
   ///   version (<see cref="ToolUpdateCheck" />), together with the package of it that
   ///   serves this machine.
   /// </summary>
   /// <param name="productId">
   ///   The product's GUID.
   /// </param>
   /// <param name="installedVersion">
   ///   The product's locally installed version, or <see langword="null" /> for "not
   ///   installed".
   /// </param>
   /// <param name="cancellationToken">
   ///   Cancels in-flight HTTP operations.
   /// </param>
   /// <returns>
   ///   The check.
   /// </returns>
   /// <exception cref="UntrustedUpdateSourceException">
   ///   The manifest URL is not HTTPS in <see cref="AllowedDomain" />.
   /// </exception>
   /// <exception cref="HttpRequestException">
   ///   The manifest could not be downloaded (no connection, or no manifest for this
   ///   product - a 404 counts).
   /// </exception>
   /// <exception cref="ToolManifestException">
   ///   The manifest was downloaded but is not one.
   /// </exception>
   /// <remarks>
   ///   Makes the same per-product request <see cref="FetchManifestAsync" /> does.
   /// </remarks>
   public async Task<ToolUpdateCheck> CheckAsync(Guid productId, Version? installedVersion, CancellationToken cancellationToken = default)
   {
      ToolManifest manifest = await FetchManifestAsync(productId, cancellationToken).ConfigureAwait(false);

      return new ToolUpdateCheck(productId, manifest, manifest.FindPackageForThisMachine(), installedVersion);
   }


   /// <summary>
   ///   The per-product end of a staging directory:
   ///   <i>stagingDirectory</i>/{<i>productId</i>}, where
   ///   <see cref="DownloadPackageAsync" /> stages packages and
   ///   <see cref="DiscardStagedPackages" /> removes them. One directory per product
   ///   keeps products from clobbering each other's packages.
   /// </summary>
   /// <param name="productId">
   ///   The product's GUID.
   /// </param>
   /// <param name="stagingDirectory">
   ///   The root packages are staged under.
   /// </param>
   /// <exception cref="ArgumentException">
   ///   <paramref name="productId" /> is empty, or <paramref name="stagingDirectory" />
   ///   is blank.
   /// </exception>
   public static string GetStagingDirectory(Guid productId, string stagingDirectory)
   {
      RequireProductId(productId);

      if (string.IsNullOrWhiteSpace(stagingDirectory))
      {
         throw new ArgumentException("A staging directory is required.", nameof(stagingDirectory));
      }

      return Path.Combine(stagingDirectory, productId.ToString("D"));
   }


   /// <summary>
   ///   Removes the product's staged packages (<see cref="GetStagingDirectory" />) and
   ///   then, where now empty, the parent directories up to and including the staging
   ///   directory itself.
   /// </summary>
   /// <remarks>
   ///   Failures - a restricted ACL, a file held open by a scanner - are logged and
   ///   skipped rather than thrown: a failed cleanup must not fail anything that
   ///   completed.
   /// </remarks>
   public static void DiscardStagedPackages(Guid productId, string stagingDirectory)
   {
      try
      {
         string productDirectory = GetStagingDirectory(productId, stagingDirectory);

         if (Directory.Exists(productDirectory))
         {
            Directory.Delete(productDirectory, true);
            Internals.Log?.Debug($"Tool feed: staged packages of {productId:D} discarded ({productDirectory}).");
         }

         // Prune upward from the product's directory while directories end up empty.
         PruneEmptyDirectories(Path.GetDirectoryName(productDirectory), stagingDirectory);
      }
      catch (Exception exception)
      {
         Internals.Log?.Debug($"Tool feed: staged packages of {productId:D} could not be discarded: {exception.Message}");
      }
   }


   /// <summary>
   ///   Removes <paramref name="start" /> and then every containing directory that is
   ///   now empty, up to and including <paramref name="stopInclusive" /> - and never
   ///   above it.
   /// </summary>
   private static void PruneEmptyDirectories(string? start, string stopInclusive)
   {
      string stop = Path.GetFullPath(stopInclusive).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

      for (string? candidate = start == null ? null : Path.GetFullPath(start).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
           candidate != null;
           candidate = Path.GetDirectoryName(candidate))
      {
         if (!candidate.StartsWith(stop, StringComparison.OrdinalIgnoreCase))
         {
            return;
         }

         if (!Directory.Exists(candidate))
         {
            return;
         }

         using IEnumerator<string> entries = Directory.EnumerateFileSystemEntries(candidate).GetEnumerator();

         if (entries.MoveNext())
         {
            return;
         }

         Directory.Delete(candidate);
         Internals.Log?.Debug($"Tool feed: empty directory {candidate} removed.");

         if (string.Equals(candidate, stop, StringComparison.OrdinalIgnoreCase))
         {
            return;
         }
      }
   }


   /// <summary>
   ///   Downloads one package into <paramref name="stagingDirectory" /> and verifies it
   ///   (<see cref="VerifyPackage" />) before keeping it. An existing, already valid
   ///   staged copy is re-used without a download.
   /// </summary>
   /// <remarks>
   ///   The product's staging directory -
   ///   <c><i>stagingDirectory</i>/{<i>productId</i>}/{<i>version</i>}/{<i>architecture</i>}</c> -
   ///   is checked or created by <see cref="StagingDirectory.Prepare" /> first.
   /// </remarks>
   /// <param name="productId">
   ///   The product's GUID, used for the staging sub-directory.
   /// </param>
   /// <param name="manifest">
   ///   The product's manifest.
   /// </param>
   /// <param name="package">
   ///   The package to fetch (a member of <paramref name="manifest" />).
   /// </param>
   /// <param name="stagingDirectory">
   ///   The root the package is staged under.
   /// </param>
   /// <param name="progress">
   ///   Receives the state transitions (Running, Success, Error, Cancelled) with the
   ///   total and downloaded byte counts.
   /// </param>
   /// <param name="cancellationToken">
   ///   Cancels the transfer, leaving no staged package behind.
   /// </param>
   /// <returns>
   ///   The verified staged file path.
   /// </returns>
   /// <exception cref="UntrustedUpdateSourceException">
   ///   The (escaped) download URL is not HTTPS in <see cref="AllowedDomain" />.
   /// </exception>
   /// <exception cref="HttpRequestException">
   ///   The download failed (no connection, HTTP error).
   /// </exception>
   /// <exception cref="ToolPackageVerificationException">
   ///   The downloaded package fails its checks or is not what the manifest says; a
   ///   half-staged file is deleted.
   /// </exception>
   /// <exception cref="ArgumentException">
   ///   <paramref name="productId" /> is empty, or <paramref name="stagingDirectory" />
   ///   or <paramref name="package" /> is unusable.
   /// </exception>
   public async Task<string> DownloadPackageAsync(Guid productId, ToolManifest manifest, ToolPackage package, string stagingDirectory, IProgress<Download.Progress>? progress = null, CancellationToken cancellationToken = default)
   {
      if (string.IsNullOrWhiteSpace(stagingDirectory))
      {
         throw new ArgumentException("A staging directory is required.", nameof(stagingDirectory));
      }

      Uri uri = GetPackageUri(productId, manifest, package);

      UpdateSource.Validate(uri, AllowedDomain);

      string directory = Path.Combine(GetStagingDirectory(productId, stagingDirectory), manifest.Version.ToString(), package.ArchitectureName);

      string destinationPath = Path.Combine(directory, package.FileName);
      string partialPath = destinationPath + PartialSuffix;

      try
      {
         StagingDirectory.Prepare(stagingDirectory, directory);
      }
      catch (Exception exception)
      {
         Internals.Log?.Error($"Tool feed: staging directory for {uri} is not usable: {exception.Message}");
         progress?.Report(new Download.Progress(Download.ResultEnum.Error, -1L, -1L));
         throw;
      }

      // Re-use an earlier staging only if it verifies completely; anything else is
      // downloaded again.
      if (IsPackageValid(destinationPath, manifest, package))
      {
         Internals.Log?.Debug($"Tool feed: {destinationPath} already staged and valid.");
         progress?.Report(new Download.Progress(Download.ResultEnum.Success, -1L, -1L));
         return destinationPath;
      }

      Internals.Log?.Debug($"Tool feed: downloading {uri} to {destinationPath}");

      try
      {
         using HttpRequestMessage request = CreateRequest(uri);
         using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

         response.EnsureSuccessStatusCode();

         if (response.Content.Headers.ContentLength is long announced && announced != package.Size)
         {
            throw new ToolPackageVerificationException(ToolPackageVerificationFailure.Size,
                                                       destinationPath,
                                                       $"Server announces {announced} bytes, manifest says {package.Size}.");
         }

         using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
         using (FileStream destination = new(partialPath, FileMode.Create, FileAccess.Write, FileShare.None))
         {
            byte[] buffer = new byte[CopyBufferSize];
            long total = 0;
            int read;

            while ((read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
            {
               total += read;

               if (total > package.Size)
               {
                  throw new ToolPackageVerificationException(ToolPackageVerificationFailure.Size,
                                                             destinationPath,
                                                             $"Server sends more than the {package.Size} bytes the manifest says.");
               }

               await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

               progress?.Report(new Download.Progress(Download.ResultEnum.Running, package.Size, total));
            }
         }

         File.Move(partialPath, destinationPath, true);

         VerifyPackage(destinationPath, manifest, package);

         Internals.Log?.Info($"Tool feed: {destinationPath} downloaded and verified ({package.Size} bytes, {manifest.StyleName}, {package.ArchitectureName}).");
         progress?.Report(new Download.Progress(Download.ResultEnum.Success, -1L, -1L));

         return destinationPath;
      }
      catch (OperationCanceledException)
      {
         TryDelete(partialPath);
         TryDelete(destinationPath);
         progress?.Report(new Download.Progress(Download.ResultEnum.Cancelled, -1L, -1L));
         throw;
      }
      catch (Exception exception)
      {
         TryDelete(partialPath);
         TryDelete(destinationPath);
         Internals.Log?.Error($"Tool feed: download of {uri} failed: {exception.Message}");
         progress?.Report(new Download.Progress(Download.ResultEnum.Error, -1L, -1L));
         throw;
      }
   }


   /// <summary>
   ///   Checks a downloaded package against its manifest entry - existence, file size,
   ///   SHA-256, then the Authenticode signature - plus, for anything but a
   ///   <see cref="ToolPackagingStyle.Msi" /> package, that it is built for the
   ///   package's machine (PE machine type), and for a
   ///   <see cref="ToolPackagingStyle.Portable" /> package, that its file version is
   ///   the manifest's version.
   /// </summary>
   /// <exception cref="ToolPackageVerificationException">
   ///   Any check failed (see <see cref="ToolPackageVerificationException.Failure" />).
   /// </exception>
   public static void VerifyPackage(string filePath, ToolManifest manifest, ToolPackage package)
   {
      _ = manifest ?? throw new ArgumentNullException(nameof(manifest));
      _ = package ?? throw new ArgumentNullException(nameof(package));

      if (string.IsNullOrWhiteSpace(filePath))
      {
         throw new ArgumentException("A file path is required.", nameof(filePath));
      }

      // Existence and size first: size is the cheapest of the corruption checks.
      FileInfo info = new(filePath);

      if (!info.Exists)
      {
         throw new ToolPackageVerificationException(ToolPackageVerificationFailure.Missing,
                                                    filePath,
                                                    $"{filePath} does not exist.");
      }

      if (info.Length != package.Size)
      {
         throw new ToolPackageVerificationException(ToolPackageVerificationFailure.Size,
                                                    filePath,
                                                    $"{filePath} is {info.Length} bytes, manifest says {package.Size}.");
      }

      string sha256 = SHA.ComputeFileSha256Hash(filePath);

      if (!string.Equals(sha256, package.Sha256, StringComparison.OrdinalIgnoreCase))
      {
         throw new ToolPackageVerificationException(ToolPackageVerificationFailure.Sha256,
                                                    filePath,
                                                    $"{filePath} has SHA-256 {sha256}, manifest says {package.Sha256}.");
      }

      if (!OOSignature.IsOurFile(filePath))
      {
         throw new ToolPackageVerificationException(ToolPackageVerificationFailure.Signature,
                                                    filePath,
                                                    $"{filePath} is not validly signed by O&O Software GmbH.");
      }

      if (manifest.Style != ToolPackagingStyle.Msi)
      {
         ToolArchitecture? actual = PortableExecutable.TryReadArchitecture(filePath);

         if (actual != package.Architecture)
         {
            throw new ToolPackageVerificationException(ToolPackageVerificationFailure.Architecture,
                                                       filePath,
                                                       $"{filePath} is built for {(actual is ToolArchitecture known ? ToolManifest.ArchitectureName(known) : "an unknown machine")}, manifest says {package.ArchitectureName}.");
         }
      }

      // A portable package is the executable itself, so its file version is the
      // product version.
      if (manifest.Style == ToolPackagingStyle.Portable)
      {
         Version? staged = ReadFileVersion(filePath);

         if (staged != manifest.Version)
         {
            throw new ToolPackageVerificationException(ToolPackageVerificationFailure.Version,
                                                       filePath,
                                                       $"{filePath} has file version {staged?.ToString() ?? "(none)"}, manifest says {manifest.Version}.");
         }
      }
   }


   /// <summary>
   ///   <see cref="VerifyPackage" /> as a yes/no - for re-using staged packages, where
   ///   "valid" means download nothing.
   /// </summary>
   public static bool IsPackageValid(string filePath, ToolManifest manifest, ToolPackage package)
   {
      try
      {
         VerifyPackage(filePath, manifest, package);
         return true;
      }
      catch (Exception)
      {
         return false;
      }
   }


   private static void RequireProductId(Guid productId)
   {
      if (productId == Guid.Empty)
      {
         throw new ArgumentException("A tool without a product GUID has no feed.", nameof(productId));
      }
   }


   private static void RequirePackageOf(ToolManifest manifest, ToolPackage package)
   {
      _ = manifest ?? throw new ArgumentNullException(nameof(manifest));
      _ = package ?? throw new ArgumentNullException(nameof(package));

      foreach (ToolPackage current in manifest.Packages)
      {
         if (ReferenceEquals(current, package))
         {
            return;
         }
      }

      throw new ArgumentException("The package does not belong to this manifest.", nameof(package));
   }


   /// <summary>
   ///   Reads <paramref name="stream" /> to its end, up to <paramref name="limit" />
   ///   bytes; <see langword="null" /> if the stream is larger than the limit.
   /// </summary>
   private static async Task<byte[]?> ReadBoundedAsync(Stream stream, long limit, CancellationToken cancellationToken)
   {
      using MemoryStream buffer = new();
      byte[] chunk = new byte[8192];
      int read;

      while ((read = await stream.ReadAsync(chunk.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
      {
         if (buffer.Length + read > limit)
         {
            return null;
         }

         buffer.Write(chunk, 0, read);
      }

      return buffer.ToArray();
   }


   /// <summary>
   ///   The file version from the version info (<see langword="null" /> if no version
   ///   is stored or it cannot be read).
   /// </summary>
   private static Version? ReadFileVersion(string filePath)
   {
      try
      {
         FileVersionInfo info = FileVersionInfo.GetVersionInfo(filePath);

         if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0 && info.FilePrivatePart == 0)
         {
            return null;
         }

         return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
      }
      catch (Exception)
      {
         return null;
      }
   }


   private static void TryDelete(string path)
   {
      try
      {
         if (File.Exists(path))
         {
            File.Delete(path);
         }
      }
      catch (Exception)
      {
         // Nothing productive to do about a failed cleanup.
      }
   }
}
