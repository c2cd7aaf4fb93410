using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.Function.Reporting
{
    /// <summary>
    /// Validation and mapping for a network log location.
    /// </summary>
    /// <remarks>
    /// The path arrives straight from a field the operator typed, so it has to be taken apart before anything is connected: a non-network path
    /// is refused outright, and so is a <c>.</c> or <c>..</c> segment, whatever it would land on.
    /// </remarks>
    public static class NetworkLogShare
    {
        /// <summary>
        /// The longest normalized path accepted.
        /// </summary>
        public const int MaxPathLength = 160;

        /// <summary>
        /// Matches the DNS limit for a full host name.
        /// </summary>
        private const int MaxServerNameLength = 253;


        /// <summary>
        /// Validates a user supplied log location.
        /// </summary>
        /// <param name="input">The path; must be a UNC path of at least <c>\\server\share</c>.</param>
        /// <param name="path">The normalized path, set on success.</param>
        /// <param name="remoteName">The <c>\\server\share</c> part to connect, set on success.</param>
        /// <param name="error">The reason, set on failure.</param>
        public static bool TryNormalize(string input, out string path, out string remoteName, out NetworkSharePathError error)
        {
            path = string.Empty;
            remoteName = string.Empty;

            // Null is treated as empty. Forward slashes are accepted, so //srv/logs validates the
            // same as \\srv\logs.
            string text = (input ?? string.Empty).Trim().Replace('/', '\\');

            if (text.Length == 0)
            {
                return Fail(NetworkSharePathError.Empty, out error);
            }

            if (!text.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return Fail(NetworkSharePathError.NotUnc, out error);
            }

            // \\?\ \\.\ \\??\ hand the name to a device path, which bypasses the component checks this validation relies on.
            // The Win32 file namespace prefix \\?\UNC\server\share is simply not accepted.
            if (text.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                text.StartsWith(@"\\.\", StringComparison.Ordinal) ||
                text.StartsWith(@"\\??\", StringComparison.Ordinal) ||
                text == @"\\?" ||
                text == @"\\.")
            {
                return Fail(NetworkSharePathError.DevicePath, out error);
            }

            // Trailing backslashes are dropped first, e.g. "\\srv\logs\pc\" gives ["srv", "logs",
            // "pc"]. A doubled inner backslash leaves an empty segment, which is refused below.
            string[] segments = text[2..].TrimEnd('\\').Split('\\');

            // \\server with nothing after it names a machine, not a share.
            if (segments.Length < 2 || segments[0].Length == 0 || segments[1].Length == 0)
            {
                // "\\" and "\\\logs" report a missing server. "\\srv" and "\\srv\\x" report a
                // missing share.
                return Fail(segments.Length != 0 && segments[0].Length == 0 ? NetworkSharePathError.MissingServerName : NetworkSharePathError.MissingShareName, out error);
            }

            if (!IsServerName(segments[0]))
            {
                return Fail(NetworkSharePathError.InvalidName, out error);
            }

            // Applies from the share name on; the server name has its own, stricter check.
            char[] invalid = Path.GetInvalidFileNameChars();

            for (int i = 1; i < segments.Length; i++)
            {
                if (segments[i] is "." or "..")
                {
                    return Fail(NetworkSharePathError.RelativeSegment, out error);
                }

                // Trailing space and trailing dot are silently trimmed by the Win32 namespace, so a name that diverges there
                // would land somewhere other than what was validated.
                if (segments[i].Length == 0 || segments[i].IndexOfAny(invalid) >= 0 || segments[i].EndsWith(' ') || segments[i].EndsWith('.') || segments[i].StartsWith(' '))
                {
                    return Fail(NetworkSharePathError.InvalidName, out error);
                }
            }

            // Only server and share are connected, e.g. "\\srv\logs\pc" connects "\\srv\logs".
            string remote = @"\\" + string.Join('\\', segments[..2]);

            string normalized = @"\\" + string.Join('\\', segments);

            // Measured on the rebuilt path including the leading \\, so trimmed spaces and
            // trailing backslashes do not count.
            if (normalized.Length > MaxPathLength)
            {
                return Fail(NetworkSharePathError.TooLong, out error);
            }

            path = normalized;

            remoteName = remote;

            error = NetworkSharePathError.None;

            return true;
        }


        /// <summary>
        /// The folder this run's logs go into under <paramref name="sharePath"/>.
        /// </summary>
        public static string GetRunFolder(string sharePath, string computerName, DateTime time)
        {
            return LogFolder.GetPath(sharePath, computerName, time);
        }


        /// <summary>
        /// Maps a Win32 error to the operator's point of view: connection, permissions or credentials.
        /// </summary>
        public static NetworkShareFailure Classify(int win32Error)
        {
            // Any code not listed falls to Other, so new codes still produce a failure rather than
            // success.
            switch (win32Error)
            {
                case 0:
                    return NetworkShareFailure.None;

                case Win32Error.ERROR_NO_NET_OR_BAD_PATH:
                case Win32Error.ERROR_NO_NETWORK:
                case Win32Error.ERROR_NETWORK_UNREACHABLE:
                case Win32Error.ERROR_HOST_UNREACHABLE:
                    return NetworkShareFailure.NoNetwork;

                case Win32Error.ERROR_REM_NOT_LIST:
                case Win32Error.ERROR_BAD_NETPATH:
                case Win32Error.ERROR_NETNAME_DELETED:
                case Win32Error.ERROR_BAD_NET_NAME:
                // A timed-out attempt is reported as a share that could not be found.
                case Win32Error.ERROR_SEM_TIMEOUT:
                    return NetworkShareFailure.NotFound;

                case Win32Error.ERROR_INVALID_PASSWORD:
                case Win32Error.ERROR_LOGON_FAILURE:
                case Win32Error.ERROR_ACCOUNT_RESTRICTION:
                case Win32Error.ERROR_INVALID_LOGON_HOURS:
                case Win32Error.ERROR_PASSWORD_EXPIRED:
                case Win32Error.ERROR_ACCOUNT_DISABLED:
                case Win32Error.ERROR_ACCOUNT_EXPIRED:
                case Win32Error.ERROR_PASSWORD_MUST_CHANGE:
                case Win32Error.ERROR_ACCOUNT_LOCKED_OUT:
                    return NetworkShareFailure.LogonFailure;

                case Win32Error.ERROR_ACCESS_DENIED:
                case Win32Error.ERROR_LOGON_TYPE_NOT_GRANTED:
                    return NetworkShareFailure.AccessDenied;

                // Kept apart from logon failures: the credentials may be right, yet the same
                // server is already connected under others.
                case Win32Error.ERROR_SESSION_CREDENTIAL_CONFLICT:
                    return NetworkShareFailure.CredentialConflict;

                default:
                    return NetworkShareFailure.Other;
            }
        }


        private static bool IsServerName(string server)
        {
            return server.Length <= MaxServerNameLength
                && server.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_')
                && server.Any(char.IsLetterOrDigit)
                && !server.StartsWith('.')
                && !server.StartsWith('-');
        }


        /// <summary>
        /// Always returns false, so callers can write "return Fail(...)".
        /// </summary>
        private static bool Fail(NetworkSharePathError reason, out NetworkSharePathError error)
        {
            error = reason;

            return false;
        }


        private static class Win32Error
        {
            public const int ERROR_ACCESS_DENIED = 5;
            public const int ERROR_REM_NOT_LIST = 51;
            public const int ERROR_BAD_NETPATH = 53;
            public const int ERROR_NETNAME_DELETED = 64;
            public const int ERROR_BAD_NET_NAME = 67;
            public const int ERROR_INVALID_PASSWORD = 86;
            public const int ERROR_SEM_TIMEOUT = 121;
            public const int ERROR_NO_NET_OR_BAD_PATH = 1203;
            public const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;
            public const int ERROR_NO_NETWORK = 1222;
            public const int ERROR_NETWORK_UNREACHABLE = 1231;
            public const int ERROR_HOST_UNREACHABLE = 1232;
            public const int ERROR_LOGON_FAILURE = 1326;
            public const int ERROR_ACCOUNT_RESTRICTION = 1327;
            public const int ERROR_INVALID_LOGON_HOURS = 1328;
            public const int ERROR_PASSWORD_EXPIRED = 1330;
            public const int ERROR_ACCOUNT_DISABLED = 1331;
            public const int ERROR_LOGON_TYPE_NOT_GRANTED = 1385;
            public const int ERROR_ACCOUNT_EXPIRED = 1793;
            public const int ERROR_PASSWORD_MUST_CHANGE = 1907;
            public const int ERROR_ACCOUNT_LOCKED_OUT = 1909;
        }
    }
}
