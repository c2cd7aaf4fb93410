using MelsaRa.Shared.WinRE.Dism.Native;

namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Represents an error reported by the Windows Deployment Image Servicing and Management (DISM) API.
/// </summary>
public class DismLayerException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DismLayerException"/> class.
    /// </summary>
    public DismLayerException() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="DismLayerException"/> class with a specified message.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    public DismLayerException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="DismLayerException"/> class with a specified message
    /// and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public DismLayerException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Raised when the DISM API could not be initialized for this process.
/// The API requires an elevated process on a Windows host.
/// </summary>
public sealed class DismInitializationException : DismLayerException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DismInitializationException"/> class with a specified message.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    public DismInitializationException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="DismInitializationException"/> class with a specified message
    /// and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public DismInitializationException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Raised when a DISM image session could not be opened or used.
/// </summary>
public sealed class DismSessionException : DismLayerException
{
    /// <summary>
    /// Gets the servicing target (image file path or online) associated with the error, if known.
    /// </summary>
    public string? ImagePath { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DismSessionException"/> class with a specified message.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    public DismSessionException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="DismSessionException"/> class.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    /// <param name="imagePath">The servicing target associated with the error.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public DismSessionException(string message, string? imagePath, Exception innerException)
        : base(message, innerException)
    {
        // ImagePath is set only here. The message-only overload leaves it null, so a null value
        // means no servicing target was supplied.
        ImagePath = imagePath;
    }
}

/// <summary>
/// Raised when an image could not be mounted.
/// </summary>
public sealed class DismMountException : DismLayerException
{
    /// <summary>
    /// Gets the image file path the mount was attempted for.
    /// </summary>
    public string? ImageFilePath { get; }

    /// <summary>
    /// Gets the mount path the mount was attempted at.
    /// </summary>
    public string? MountPath { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DismMountException"/> class with a specified message.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    public DismMountException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="DismMountException"/> class.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    /// <param name="imageFilePath">The image file path the mount was attempted for.</param>
    /// <param name="mountPath">The mount path the mount was attempted at.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public DismMountException(string message, string? imageFilePath, string? mountPath, Exception innerException)
        : base(message, innerException)
    {
        // Both paths are set only by this constructor, and either may be null. The message-only
        // overload leaves both of them null.
        ImageFilePath = imageFilePath;
        MountPath = mountPath;
    }
}

/// <summary>
/// Raised when an image could not be unmounted.
/// </summary>
public sealed class DismUnmountException : DismLayerException
{
    /// <summary>
    /// Gets the mount path the unmount was attempted for.
    /// </summary>
    public string? MountPath { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DismUnmountException"/> class with a specified message.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    public DismUnmountException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="DismUnmountException"/> class.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    /// <param name="mountPath">The mount path the unmount was attempted for.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public DismUnmountException(string message, string? mountPath, Exception innerException)
        : base(message, innerException)
    {
        // The message-only overload leaves MountPath null, so a null value means no mount path was
        // supplied.
        MountPath = mountPath;
    }
}

/// <summary>
/// Raised when a servicing operation (driver, package, or health operation) failed.
/// </summary>
public sealed class DismOperationException : DismLayerException
{
    /// <summary>
    /// Gets the DISM API operation that failed, if known.
    /// </summary>
    public string? Operation { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DismOperationException"/> class with a specified message.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    public DismOperationException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="DismOperationException"/> class.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    /// <param name="operation">The DISM API operation that failed.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public DismOperationException(string message, string? operation, Exception innerException)
        : base(message, innerException)
    {
        // Operation is null when the message-only overload is used or when the caller passes null.
        Operation = operation;
    }
}

/// <summary>
/// Represents a raw Win32 error code returned by a DISM API operation.
/// </summary>
public sealed class DismNativeException : Exception
{
    /// <summary>
    /// Gets the Win32 error code returned by the DISM API.
    /// </summary>
    public int ErrorCode { get; }

    /// <summary>
    /// Internal, so only this assembly creates instances, for example through FromHResult. This
    /// type derives from Exception rather than DismLayerException, so a handler that catches
    /// DismLayerException does not catch it.
    /// </summary>
    internal DismNativeException(int errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
        // HResult mirrors ErrorCode, so code that inspects Exception.HResult sees the native code.
        // The two values are always equal.
        HResult = errorCode;
    }

    /// <summary>
    /// Builds the exception from a failed call's result. The same hr becomes both ErrorCode and
    /// HResult.
    /// </summary>
    internal static DismNativeException FromHResult(int hr, string operation)
    {
        // The native error text is read when this method runs, not when the exception is later
        // thrown or inspected. An empty text appends nothing, so the message ends at the code.
        var lastMessage = NativeMethods.GetLastErrorMessage();
        // X8 prints all 32 bits in hex, padded to eight digits. An hr of -1 gives 0xFFFFFFFF, and
        // an hr of 5 gives 0x00000005. A non-empty native text follows after a single space.
        var message = $"The native DISM operation '{operation}' failed with error 0x{hr:X8}." +
                      (lastMessage.Length > 0 ? " " + lastMessage : string.Empty);
        return new DismNativeException(hr, message);
    }
}

/// <summary>
/// Raised when a DISM operation completed successfully but requires a reboot to take effect.
/// </summary>
public sealed class DismRebootRequiredException : DismLayerException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DismRebootRequiredException"/> class with a specified message.
    /// </summary>
    /// <param name="message">A message describing the error.</param>
    public DismRebootRequiredException(string message) : base(message) { }
}
