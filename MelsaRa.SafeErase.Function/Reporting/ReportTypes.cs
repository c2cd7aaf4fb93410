namespace MelsaRa.SafeErase.Function.Reporting
{
    /// <summary>The verdict on a report's erasure record.</summary>
    public enum ReportSignatureState
    {
        /// <summary>Signed, matching its signature and the store, with a valid time stamp.</summary>
        Valid,

        /// <summary>Signed and matching, without a valid time stamp.</summary>
        ValidWithoutTimestamp,

        /// <summary>An unsigned record.</summary>
        UnsignedRecord,

        /// <summary>A record is missing from the chain without a deletion note.</summary>
        ChainGap,

        /// <summary>The record does not match its signature or the store.</summary>
        Changed
    }

    /// <summary>What a report is about.</summary>
    public enum ReportKind
    {
        Analysis,
        Erasure,
        UnusedSpace
    }

    /// <summary>Why a network log path was refused.</summary>
    public enum NetworkSharePathError
    {
        None,
        Empty,
        NotUnc,
        DevicePath,
        MissingServerName,
        MissingShareName,
        InvalidName,
        RelativeSegment,
        TooLong
    }

    /// <summary>Why connecting to a network share failed.</summary>
    public enum NetworkShareFailure
    {
        None,
        NoNetwork,
        NotFound,
        LogonFailure,
        AccessDenied,
        CredentialConflict,
        Other
    }

    /// <summary>How a run ended, for the support QR payload.</summary>
    public enum SupportRunStatus
    {
        Success,
        Warnings,
        Errors,
        Aborted
    }

    /// <summary>Where the logs of a run were written, for the support QR payload.</summary>
    public enum SupportLogLocation
    {
        None,
        Target,
        RamDisk
    }

    /// <summary>How the erasure of one disk ended, for the support QR payload.</summary>
    public enum SupportDiskResult
    {
        NotErased,
        Erased,
        Failed
    }

    /// <summary>The network API the network log location uses.</summary>
    public interface INetworkShareConnector
    {
        /// <summary>Connects to a server share; returns the Win32 error, 0 when connected.</summary>
        /// <param name="remoteName">The UNC of the share.</param>
        /// <param name="userName">The logon name; null for the current identity.</param>
        /// <param name="password">An unmanaged UTF-16 password, or 0.</param>
        int Connect(string remoteName, string? userName, nint password);

        /// <summary>Drops the connection; returns the Win32 error, 0 when done.</summary>
        int Disconnect(string remoteName);

        /// <summary>Throws when logs cannot be written into the path.</summary>
        void Probe(string path);

        /// <summary>Creates a run's log folder under the path; returns it.</summary>
        string CreateFolder(string path, string computerName, DateTime time);

        /// <summary>Whether any network is up.</summary>
        bool IsNetworkAvailable();
    }
}
