using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Utilities.Common;

/// <summary>
/// Who actually started this instance of the EXE.
/// </summary>
/// <remarks>
/// A maintenance switch is honoured only when the caller presents the install code of this
/// build AND its parent process is the Windows Installer.
/// </remarks>
public static class InstallerLaunch
{
    private const string InstallerProcessName = "msiexec";
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int ProcessBasicInformation = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_BASIC_INFORMATION
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public UIntPtr UniqueProcessId;
        public UIntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        IntPtr processHandle, int processInformationClass, out PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

    /// <summary>True when both the install code and the Windows Installer check out.</summary>
    public static bool IsAuthorizedMaintenanceCall(string? suppliedToken, string expectedToken)
    {
        if (!IsTokenValid(suppliedToken, expectedToken))
        {
            Internals.Log?.Warning("Maintenance switch refused: the installer token is missing or wrong.");
            return false;
        }

        switch (IsLaunchedByWindowsInstaller())
        {
            case false:
                Internals.Log?.Warning("Maintenance switch refused: the parent process is not the Windows Installer.");
                return false;
            case null:
                Internals.Log?.Warning("Maintenance switch refused: the parent process could not be determined.");
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// True when the path is the Windows Installer, not merely anything called msiexec.exe.
    /// </summary>
    /// <remarks>
    /// The full image path is compared against msiexec.exe in the system directory and in the
    /// 32-bit system directory.
    /// </remarks>
    public static bool IsWindowsInstallerImage(string? imagePath)
    {
        if (string.IsNullOrEmpty(imagePath)) return false;

        foreach (var systemDirectory in new[]
        {
            Environment.SystemDirectory,
            Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
        })
        {
            if (string.IsNullOrEmpty(systemDirectory)) continue;
            if (string.Equals(
                Path.GetFullPath(imagePath),
                Path.Combine(systemDirectory, $"{InstallerProcessName}.exe"),
                StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>Compares two install codes the way Windows writes them (braces, any case).</summary>
    public static bool IsTokenValid(string? suppliedToken, string expectedToken)
    {
        return !string.IsNullOrWhiteSpace(suppliedToken)
            && string.Equals(
                suppliedToken.Trim().Trim('{', '}'),
                expectedToken.Trim('{', '}'),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <returns>
    /// True when the parent process is the Windows Installer; false when it is something
    /// else; NULL when it could not be determined.
    /// </returns>
    public static bool? IsLaunchedByWindowsInstaller()
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            var status = NtQueryInformationProcess(
                current.Handle, ProcessBasicInformation, out var information, Marshal.SizeOf<PROCESS_BASIC_INFORMATION>(), out _);
            if (status != 0)
            {
                Internals.Log?.Debug($"InstallerLaunch: NtQueryInformationProcess failed with 0x{status:X8}");
                return null;
            }

            // Windows does not reparent a process when its parent exits, so the parent id may
            // by now belong to an unrelated process that started later than this one.
            var parentId = (int)information.InheritedFromUniqueProcessId;
            if (parentId <= 0) return null;

            using var parent = Process.GetProcessById(parentId);
            if (parent.StartTime > current.StartTime) return null;

            var imagePath = GetImagePath(parentId);
            Internals.Log?.Debug($"InstallerLaunch: parent process is {imagePath ?? parent.ProcessName} (pid {parentId})");
            return imagePath != null ? IsWindowsInstallerImage(imagePath) : null;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"InstallerLaunch: parent process could not be determined: {ex.Message}");
            return null;
        }
    }

    private static string? GetImagePath(int processId)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero) return null;

        try
        {
            var buffer = new StringBuilder(1024);
            var size = buffer.Capacity;
            return QueryFullProcessImageNameW(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
