/*
 * Runs a DISM action and turns any DismNativeException into a DismOperationException that names
 * the operation and keeps the native one as inner exception; the generic overload does the same
 * for calls that return a value.
 */
using Microsoft.Win32.SafeHandles;
using MelsaRa.Shared.WinRE.Dism.Native;

namespace MelsaRa.Shared.WinRE.Dism.Internal;

internal static class DismInterop
{
    internal static void Invoke(string operation, Action action)
    {
        try
        {
            action();
        }
        catch (DismRebootRequiredException)
        {
            throw;
        }
        catch (DismNativeException ex)
        {
            throw new DismOperationException(
                $"The DISM operation '{operation}' failed: {ex.Message}",
                operation,
                ex);
        }
    }

    internal static T Invoke<T>(string operation, Func<T> func)
    {
        try
        {
            return func();
        }
        catch (DismRebootRequiredException)
        {
            throw;
        }
        catch (DismNativeException ex)
        {
            throw new DismOperationException(
                $"The DISM operation '{operation}' failed: {ex.Message}",
                operation,
                ex);
        }
    }
}
