namespace MelsaRa.SafeErase.Function.Progress;

/// <summary>
/// Callback-based implementation of IProgressReporter.
/// This implementation uses a Func callback to report progress.
/// </summary>
/// <typeparam name="T">The type of data being reported, must be a struct</typeparam>
public class CallbackProgressReporter<T> : IProgressReporter<T> where T : struct
{
    private readonly Func<T, bool>? _callback;
    /// <summary>
    /// Once set to true it stays true: no later report reaches the callback, and nothing resets it.
    /// </summary>
    private bool _cancelled;

    /// <summary>
    /// Initializes a new instance of CallbackProgressReporter.
    /// </summary>
    /// <param name="callback">The callback function to invoke for progress reports.</param>
    public CallbackProgressReporter(Func<T, bool>? callback)
    {
        _callback = callback;
        _cancelled = false;
    }

    /// <summary>
    /// Reports progress with structured data.
    /// </summary>
    /// <param name="data">The structured progress data to report.</param>
    public void Report(T data)
    {
        // With a null callback every report does nothing and ShouldCancel always returns false.
        if (_callback != null && !_cancelled)
        {
            bool result = _callback(data);
            // A single false from the callback is enough to request cancellation for the rest of
            // the operation.
            if (!result)
            {
                _cancelled = true;
            }
        }
    }

    /// <summary>
    /// Gets whether cancellation should be requested for the current operation.
    /// </summary>
    public bool ShouldCancel()
    {
        return _cancelled;
    }
}

/// <summary>
/// Factory class for creating CallbackProgressReporter instances.
/// Provides convenient factory methods for different modules.
/// </summary>
public static class CallbackProgressReporter
{
    /// <summary>
    /// Creates a generic callback progress reporter with the specified callback.
    /// </summary>
    /// <typeparam name="T">The type of data being reported, must be a struct</typeparam>
    /// <param name="callback">The callback function to invoke for progress reports.</param>
    /// <returns>A generic progress reporter instance.</returns>
    public static IProgressReporter<T> Create<T>(Func<T, bool>? callback) where T : struct
    {
        return new CallbackProgressReporter<T>(callback);
    }

    /// <summary>
    /// Creates a null callback progress reporter that performs no action.
    /// Useful when progress reporting is not required.
    /// </summary>
    /// <typeparam name="T">The type of data being reported, must be a struct</typeparam>
    /// <returns>A progress reporter that performs no action.</returns>
    public static IProgressReporter<T> CreateNull<T>() where T : struct
    {
        // The callback is null, so Report never does anything and ShouldCancel always returns
        // false.
        return new CallbackProgressReporter<T>(null);
    }
}
