using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Progress;

/// <summary>
/// Callback-based implementation of IProgressReporter for disk erasure operations.
/// This implementation wraps a DiskCallback to maintain backward compatibility
/// with existing code that uses DiskCallback.
/// </summary>
/// <remarks>
/// This class can be used as a drop-in replacement for existing code that uses
/// callback-based progress reporting for disk erasure operations. It preserves
/// the same callback semantics while providing type-safe structured data.
/// </remarks>
public class DiskProgressReporter : CallbackProgressReporter<DiskEraseCallbackData>
{
    /// <summary>
    /// Initializes a new instance of DiskProgressReporter.
    /// </summary>
    /// <param name="callback">The callback function to invoke for progress reports.</param>
    public DiskProgressReporter(DiskCallback? callback) : 
        base(callback != null ? new Func<DiskEraseCallbackData, bool>(data => callback(data)) : null)
    {
    }

    /// <summary>
    /// Creates a DiskProgressReporter from a DiskCallback.
    /// This is a convenience method for easy migration from callback-based code.
    /// </summary>
    /// <param name="callback">The DiskCallback to wrap.</param>
    /// <returns>A new DiskProgressReporter instance.</returns>
    public static IProgressReporter<DiskEraseCallbackData> FromCallback(DiskCallback? callback)
    {
        return new DiskProgressReporter(callback);
    }
}
