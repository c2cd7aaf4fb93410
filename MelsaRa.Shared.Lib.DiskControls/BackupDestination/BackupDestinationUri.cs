using System;
using System.Globalization;

using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public static class BackupDestinationUri
{
    internal const string S3CredentialScheme = "s3://";
    internal const string WebDavCredentialScheme = "webdav://";

    /// <summary>
    /// The checks run in order, so a string that fits both the S3 and WebDAV patterns is reported
    /// as S3. A null or empty value, or any string that matches no pattern, falls through to
    /// LocalFolder.
    /// </summary>
    public static BackupDestinationType DetermineType(string pathOrUri)
    {
        if (string.IsNullOrEmpty(pathOrUri))
        {
            return BackupDestinationType.LocalFolder;
        }

        // A leading double backslash marks a UNC path.
        if (pathOrUri.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return BackupDestinationType.NetworkShare;
        }

        // The scheme tags this configured profile but the transport is HTTPS, so a bare
        // endpoint must be detectable without it.
        if (pathOrUri.StartsWith(S3CredentialScheme, StringComparison.OrdinalIgnoreCase)
            || pathOrUri.Contains(".s3.", StringComparison.OrdinalIgnoreCase)
            || pathOrUri.Contains("s3.amazonaws.com", StringComparison.OrdinalIgnoreCase))
        {
            return BackupDestinationType.S3Compatible;
        }

        if (pathOrUri.StartsWith(WebDavCredentialScheme, StringComparison.OrdinalIgnoreCase)
            || pathOrUri.Contains("/remote.php/dav/", StringComparison.OrdinalIgnoreCase)
            || pathOrUri.Contains("/webdav", StringComparison.OrdinalIgnoreCase))
        {
            return BackupDestinationType.WebDav;
        }

        return BackupDestinationType.LocalFolder;
    }

    public static bool IsRemoteUri(string pathOrUri)
    {
        // Leading whitespace is ignored, and only the http, https, s3 and webdav schemes count as
        // remote.
        if (string.IsNullOrWhiteSpace(pathOrUri))
        {
            return false;
        }

        string value = pathOrUri.TrimStart();
        return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith(S3CredentialScheme, StringComparison.OrdinalIgnoreCase)
            || value.StartsWith(WebDavCredentialScheme, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsWellFormedRemoteUri(string pathOrUri)
    {
        if (!IsRemoteUri(pathOrUri))
        {
            return false;
        }

        // The host must be present and contain no spaces, and file or UNC URIs are rejected even
        // when the scheme check passed.
        return TryParse(pathOrUri, out Uri? uri)
            && uri is not null
            && uri.Host.Length > 0
            && uri.Host.IndexOf(' ') < 0
            && !uri.IsFile
            && !uri.IsUnc;
    }

    public static string NormalizeRemoteUriInput(string pathOrUri)
    {
        string value = (pathOrUri ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return value;
        }

        // Backslashes become slashes before the scheme test, so a value typed with backslashes can
        // still count as remote; non-remote input is returned trimmed but otherwise untouched.
        string forward = value.Replace('\\', '/');
        if (!IsRemoteUri(forward))
        {
            return value;
        }

        // The value is trimmed and IsRemoteUri has matched its start, so the first "://" is the
        // scheme separator.
        int schemeEnd = forward.IndexOf("://", StringComparison.Ordinal);
        string scheme = forward.Substring(0, schemeEnd + 3);
        string rest = forward.Substring(schemeEnd + 3);

        var sb = new System.Text.StringBuilder(rest.Length);
        foreach (char c in rest)
        {
            if (c == '/' && sb.Length > 0 && sb[^1] == '/')
            {
                continue;
            }
            sb.Append(c);
        }

        return scheme + sb.ToString();
    }

    public static string NormalizeEndpointUrl(string endpointOrHost, bool useSsl)
    {
        string value = (endpointOrHost ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return string.Empty;
        }

        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            value = (useSsl ? "https://" : "http://") + value;
        }

        return value.TrimEnd('/');
    }

    public static string BuildS3Uri(string endpoint, string bucketName, bool useSsl)
    {
        string url = NormalizeEndpointUrl(endpoint, useSsl);
        string bucket = (bucketName ?? string.Empty).Trim().Trim('/');

        // With no endpoint, the result is the bare bucket name, which may itself be empty.
        if (url.Length == 0)
        {
            return bucket;
        }

        return bucket.Length == 0 ? url : $"{url}/{bucket}";
    }

    public static string BuildWebDavUri(string serverUrl, string port, bool useSsl, string basePath)
    {
        string url = NormalizeEndpointUrl(serverUrl, useSsl);
        if (url.Length == 0)
        {
            return string.Empty;
        }

        string portValue = (port ?? string.Empty).Trim();
        if (portValue.Length > 0)
        {
            try
            {
                var uri = new Uri(url);
                url = $"{uri.Scheme}://{uri.Host}:{portValue}{uri.PathAndQuery}".TrimEnd('/');
            }
            catch (UriFormatException)
            {
                // Leave invalid URL handling to validation; do not mutate malformed input here.
            }
        }

        string path = (basePath ?? string.Empty).Trim().Trim('/');
        return path.Length == 0 ? url : $"{url}/{path}";
    }

    public static void Rehydrate(BackupDestination destination)
    {
        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        // Types other than WebDav and S3Compatible are left unchanged.
        switch (destination.Type)
        {
            case BackupDestinationType.WebDav:
                RehydrateWebDav(destination);
                break;
            case BackupDestinationType.S3Compatible:
                RehydrateS3(destination);
                break;
        }
    }

    private static void RehydrateS3(BackupDestination destination)
    {
        // Fields that are already filled are never overwritten; a value in either S3 field stops
        // the rehydration.
        if (destination.S3Endpoint.Length > 0 || destination.S3BucketName.Length > 0)
        {
            return;
        }

        if (!TryParse(destination.PathOrUri, out Uri? uri) || uri == null)
        {
            return;
        }

        string path = uri.AbsolutePath.Trim('/');
        int pathSeparatorIndex = path.LastIndexOf('/');
        string bucket = pathSeparatorIndex < 0 ? path : path.Substring(pathSeparatorIndex + 1);
        string endpointPath = pathSeparatorIndex < 0 ? string.Empty : path.Substring(0, pathSeparatorIndex);

        destination.S3UseSsl = IsSsl(uri);
        destination.S3Endpoint = uri.Scheme + "://" + uri.Authority +
            (endpointPath.Length > 0 ? "/" + endpointPath : string.Empty);
        destination.S3BucketName = bucket;
    }

    private static void RehydrateWebDav(BackupDestination destination)
    {
        // Skips the rehydration when a server URL is already set.
        if (destination.WebDavServerUrl.Length > 0)
        {
            return;
        }

        if (!TryParse(destination.PathOrUri, out Uri? uri) || uri == null)
        {
            return;
        }

        destination.WebDavUseSsl = IsSsl(uri);
        destination.WebDavServerUrl = uri.Scheme + "://" + uri.Host;
        destination.WebDavPort = uri.IsDefaultPort ? string.Empty : uri.Port.ToString(CultureInfo.InvariantCulture);
        destination.WebDavBasePath = uri.AbsolutePath.Trim('/');
    }

    public static string S3CredentialKey(string endpoint, string bucketName, bool useSsl)
    {
        string url = StripScheme(NormalizeEndpointUrl(endpoint, useSsl));
        string bucket = (bucketName ?? string.Empty).Trim().Trim('/');

        return S3CredentialScheme + url + "/" + bucket;
    }

    public static string WebDavCredentialKey(string serverUrl, string port, bool useSsl)
    {
        string url = StripScheme(NormalizeEndpointUrl(serverUrl, useSsl));
        string portValue = (port ?? string.Empty).Trim();

        // The port is appended only when the stripped URL has no colon, so a port already written
        // in the server URL takes precedence.
        if (portValue.Length > 0 && !url.Contains(':', StringComparison.Ordinal))
        {
            url = url + ":" + portValue;
        }

        return WebDavCredentialScheme + url;
    }

    private static string StripScheme(string url)
    {
        int schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
        return (schemeEnd < 0 ? url : url.Substring(schemeEnd + 3)).TrimEnd('/');
    }

    private static bool IsSsl(Uri uri)
    {
        return string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParse(string value, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string candidate = value.Trim();
        if (candidate.StartsWith(S3CredentialScheme, StringComparison.OrdinalIgnoreCase))
        {
            candidate = "https://" + candidate.Substring(S3CredentialScheme.Length);
        }
        else if (candidate.StartsWith(WebDavCredentialScheme, StringComparison.OrdinalIgnoreCase))
        {
            candidate = "https://" + candidate.Substring(WebDavCredentialScheme.Length);
        }

        return Uri.TryCreate(candidate, UriKind.Absolute, out uri);
    }
}
