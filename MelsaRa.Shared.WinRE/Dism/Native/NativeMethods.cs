/*
 * P/Invoke declarations for DismApi.dll, plus helpers that read the integer results the calls
 * return. Failed treats any negative value as failure. IsRebootRequired recognises the reboot and
 * restart codes in both Win32 and HRESULT form. ThrowIfFailed throws a DismNativeException only
 * for failures that are not reboot requests. Structures handed back through out IntPtr parameters
 * stay in DISM-owned memory until they are passed to DismDelete, which GetLastErrorMessage does
 * for the error text.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.WinRE.Dism.Native;

internal static class NativeMethods
{
    private const string DismApiDll = "DismApi.dll";

    /// <summary>
    /// Win32 success codes; the HRESULT forms below wrap them as 0x8007xxxx, where 0xBC2 and 0xBC3
    /// are 3010 and 3011 in hex.
    /// </summary>
    internal const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
    internal const int ERROR_SUCCESS_RESTART_REQUIRED = 3011;
    private const int HRESULT_REBOOT_REQUIRED = unchecked((int)0x80070BC2);
    private const int HRESULT_RESTART_REQUIRED = unchecked((int)0x80070BC3);
    /// <summary>
    /// Positive, so Failed reports it as success; no helper in this class checks for it.
    /// </summary>
    internal const int DISMAPI_S_RELOAD_IMAGE_SESSION_REQUIRED = 1;

    /// <summary>
    /// ExactSpelling binds the export by its exact name, and CharSet.Unicode marshals strings as
    /// UTF-16, the form the DISM exports take.
    /// </summary>
    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismInitialize(DismLogLevel logLevel, string? logFilePath, string? scratchDirectory);

    [DllImport(DismApiDll, ExactSpelling = true)]
    internal static extern int DismShutdown();

    /// <summary>
    /// The session comes back as a raw IntPtr that nothing closes automatically; it has to be
    /// passed to DismCloseSession.
    /// </summary>
    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismOpenSession(string imagePath, string? windowsDirectory, string? systemDrive, out IntPtr session);

    [DllImport(DismApiDll, ExactSpelling = true)]
    internal static extern int DismCloseSession(IntPtr session);

    /// <summary>
    /// Returns an array pointer plus its count in DISM-owned memory, which is freed with DismDelete
    /// after reading.
    /// </summary>
    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismGetImageInfo(string imageFilePath, out IntPtr imageInfo, out uint count);

    /// <summary>
    /// imageIdentifier says whether imageIndex or imageName is used; a zero cancelEvent handle
    /// means no cancellation.
    /// </summary>
    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismMountImage(
        string imageFilePath,
        string mountPath,
        uint imageIndex,
        string? imageName,
        DismImageIdentifier imageIdentifier,
        uint flags,
        SafeWaitHandle cancelEvent,
        DismProgressCallback? progress,
        IntPtr context);

    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismUnmountImage(
        string mountPath,
        uint flags,
        SafeWaitHandle cancelEvent,
        DismProgressCallback? progress,
        IntPtr context);

    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismRemountImage(string mountPath);

    [DllImport(DismApiDll, ExactSpelling = true)]
    internal static extern int DismCommitImage(
        IntPtr session,
        uint flags,
        SafeWaitHandle cancelEvent,
        DismProgressCallback? progress,
        IntPtr context);

    [DllImport(DismApiDll, ExactSpelling = true)]
    internal static extern int DismCheckImageHealth(
        IntPtr session,
        [MarshalAs(UnmanagedType.Bool)] bool scanImage,
        SafeWaitHandle cancelEvent,
        DismProgressCallback? progress,
        IntPtr context,
        out DismImageHealthState imageHealth);

    /// <summary>
    /// sourcePaths marshals as an array of UTF-16 string pointers; sourcePathCount must equal its
    /// length, or be 0 when it is null.
    /// </summary>
    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismRestoreImageHealth(
        IntPtr session,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr), In] string[]? sourcePaths,
        uint sourcePathCount,
        [MarshalAs(UnmanagedType.Bool)] bool limitAccess,
        SafeWaitHandle cancelEvent,
        DismProgressCallback? progress,
        IntPtr context);

    [DllImport(DismApiDll, ExactSpelling = true)]
    internal static extern int DismGetDrivers(
        IntPtr session,
        [MarshalAs(UnmanagedType.Bool)] bool allDrivers,
        out IntPtr driverPackage,
        out uint count);

    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismAddDriver(
        IntPtr session,
        string driverPath,
        [MarshalAs(UnmanagedType.Bool)] bool forceUnsigned);

    [DllImport(DismApiDll, ExactSpelling = true)]
    internal static extern int DismGetPackages(IntPtr session, out IntPtr package, out uint count);

    /// <summary>
    /// packageIdentifier says whether identifier is read as a name or as a path; the Ex variant
    /// below fills the extended structure.
    /// </summary>
    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismGetPackageInfo(
        IntPtr session,
        string identifier,
        DismPackageIdentifier packageIdentifier,
        out IntPtr packageInfo);

    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismGetPackageInfoEx(
        IntPtr session,
        string identifier,
        DismPackageIdentifier packageIdentifier,
        out IntPtr packageInfoEx);

    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismAddPackage(
        IntPtr session,
        string packagePath,
        [MarshalAs(UnmanagedType.Bool)] bool ignoreCheck,
        [MarshalAs(UnmanagedType.Bool)] bool preventPending,
        SafeWaitHandle cancelEvent,
        DismProgressCallback? progress,
        IntPtr context);

    [DllImport(DismApiDll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int DismRemovePackage(
        IntPtr session,
        string identifier,
        DismPackageIdentifier packageIdentifier,
        SafeWaitHandle cancelEvent,
        DismProgressCallback? progress,
        IntPtr context);

    [DllImport(DismApiDll, ExactSpelling = true)]
    internal static extern int DismGetMountedImageInfo(out IntPtr mountedImageInfo, out uint count);

    [DllImport(DismApiDll, ExactSpelling = true)]
    internal static extern int DismCleanupMountpoints();

    [DllImport(DismApiDll, ExactSpelling = true)]
    internal static extern int DismGetLastErrorMessage(out IntPtr errorMessage);

    /// <summary>
    /// Frees a structure or array that DISM returned through an out pointer.
    /// </summary>
    [DllImport(DismApiDll, ExactSpelling = true)]
    internal static extern int DismDelete(IntPtr dismStructure);

    /// <summary>
    /// For example, 3010 is positive and counts as success, while 0x80070BC2 is negative and counts
    /// as failure.
    /// </summary>
    internal static bool Failed(int hr) => hr < 0;

    internal static bool IsRebootRequired(int hr)
        => hr == ERROR_SUCCESS_REBOOT_REQUIRED
        || hr == ERROR_SUCCESS_RESTART_REQUIRED
        || hr == HRESULT_REBOOT_REQUIRED
        || hr == HRESULT_RESTART_REQUIRED;

    internal static void ThrowIfFailed(int hr, string operation)
    {
        // Reboot requests return quietly even in HRESULT form, so a caller that needs to know
        // about them must test hr with IsRebootRequired itself. A value of 0 returns, and any
        // other negative value throws.
        if (!Failed(hr) || IsRebootRequired(hr))
        {
            return;
        }

        throw DismNativeException.FromHResult(hr, operation);
    }

    internal static string GetLastErrorMessage()
    {
        try
        {
            var hr = DismGetLastErrorMessage(out var ptr);
            if (hr < 0 || ptr == IntPtr.Zero)
            {
                return string.Empty;
            }

            try
            {
                // The pointer addresses a structure whose first field points to the UTF-16 text,
                // so it is dereferenced once before the string is read.
                var strPtr = Marshal.ReadIntPtr(ptr);
                return Marshal.PtrToStringUni(strPtr) ?? string.Empty;
            }
            finally
            {
                // Placed in finally so the native structure is freed even if reading the string
                // throws.
                _ = DismDelete(ptr);
            }
        }
        catch
        {
            // Any exception, including one from a missing DismApi.dll, becomes an empty string, so
            // this method does not throw.
            return string.Empty;
        }
    }
}
