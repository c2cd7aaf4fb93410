namespace MelsaRa.Shared.Lib.Support
{
    /// <summary>
    /// The BitLocker state of the volume a destination lies on (shell property System.Volume.BitLockerProtection).
    /// </summary>
    public enum VolumeEncryptionStatus
    {
        /// <summary>No local volume: a network share or a URI (WebDAV, S3).</summary>
        NotApplicable,

        /// <summary>A local volume whose state could not be read (or that cannot be encrypted).</summary>
        Unknown,

        /// <summary>Not encrypted.</summary>
        NotEncrypted,

        /// <summary>Encrypted and protection is on.</summary>
        Encrypted,

        /// <summary>Encrypted and locked (protection on, not unlocked yet).</summary>
        Locked,

        /// <summary>Encryption in progress: not all data is protected yet.</summary>
        Encrypting,

        /// <summary>Decryption in progress.</summary>
        Decrypting,

        /// <summary>Encrypted, but protection is suspended: the key lies on the volume in the clear.</summary>
        Suspended,
    }
}
