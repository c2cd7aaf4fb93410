namespace MelsaRa.Shared.Lib.Support
{
    /// <summary>
    /// The verdict of <see cref="PathValidator"/> on a target path.
    /// </summary>
    public enum PathCheckResult
    {
        /// <summary>Valid; the folder exists and the required space fits.</summary>
        OK,

        /// <summary>Valid; the folder does not exist yet and is created when written.</summary>
        WillBeCreated,

        /// <summary>Valid path, but the required space is more than the volume has free.</summary>
        FileTooLarge,

        /// <summary>Not a usable path: empty, not absolute, no file name, or a reserved device name.</summary>
        FileNameInvalid,

        /// <summary>A part of the path holds characters Windows does not allow in names.</summary>
        FileNameInvalidChars,

        /// <summary>The path or one of its names is longer than Windows allows.</summary>
        NameTooLong,
    }
}
