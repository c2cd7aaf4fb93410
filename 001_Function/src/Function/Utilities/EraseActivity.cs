using System.Runtime.CompilerServices;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.Function.Utilities;

/// <summary>
/// Whether an erase operation is in progress, signalled by a named mutex
/// that exists while the erase runs.
/// </summary>
public static class EraseActivity
{
    /// <summary>
    /// Global\, so it is visible across sessions: a mutex in Local\ is per
    /// session.
    /// </summary>
    public const string MutexName = "Global\\MelsaRa.SafeErase.EraseActive";

    /// <summary>
    /// Is an erase operation in progress.
    ///
    /// TryOpenExisting never creates the mutex, so asking does not leave one
    /// open behind.
    /// </summary>
    public static bool IsActive
    {
        get
        {
            try
            {
                if (!Mutex.TryOpenExisting(MutexName, out Mutex? mutex))
                    return false;

                mutex.Dispose();
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // It exists and we may not open it.
                return true;
            }
        }
    }

    private sealed class Nothing : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
