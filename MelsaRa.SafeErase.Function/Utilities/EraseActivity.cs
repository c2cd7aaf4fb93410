using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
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

    /// <summary>
    /// Signals an erase in progress until the result is disposed: the mutex
    /// exists as long as one handle to it is open, so parallel erases each
    /// hold one. The machine is kept from going to sleep meanwhile.
    /// </summary>
    public static IDisposable Begin()
    {
        Mutex mutex;
        try
        {
            mutex = new Mutex(false, MutexName);
        }
        catch (UnauthorizedAccessException)
        {
            // It exists (another account's erase) and we may not open it.
            return new Nothing();
        }

        return new Activity(mutex);
    }

    // A power request is held by its handle, not by a thread: it may be
    // disposed on another thread than the one that began it.
    private sealed class Activity : IDisposable
    {
        private const int PowerRequestSystemRequired = 1;
        private const uint PowerRequestContextVersion = 0;
        private const uint PowerRequestContextSimpleString = 0x1;

        private readonly Mutex _mutex;
        private nint _powerRequest;

        public Activity(Mutex mutex)
        {
            _mutex = mutex;

            var context = new REASON_CONTEXT
            {
                Version = PowerRequestContextVersion,
                Flags = PowerRequestContextSimpleString,
                SimpleReasonString = "Erasing data"
            };

            _powerRequest = PowerCreateRequest(ref context);
            if (_powerRequest != -1 && !PowerSetRequest(_powerRequest, PowerRequestSystemRequired))
            {
                CloseHandle(_powerRequest);
                _powerRequest = -1;
            }
        }

        public void Dispose()
        {
            if (_powerRequest != -1)
            {
                PowerClearRequest(_powerRequest, PowerRequestSystemRequired);
                CloseHandle(_powerRequest);
                _powerRequest = -1;
            }

            _mutex.Dispose();
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct REASON_CONTEXT
        {
            public uint Version;
            public uint Flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string SimpleReasonString;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint PowerCreateRequest(ref REASON_CONTEXT context);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PowerSetRequest(nint powerRequest, int requestType);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PowerClearRequest(nint powerRequest, int requestType);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(nint handle);
    }

    private sealed class Nothing : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
