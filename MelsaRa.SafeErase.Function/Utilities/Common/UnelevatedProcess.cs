using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using MelsaRa.Shared.Lib.Base.Logging;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.SafeErase.Function.Utilities.Common;

/// <summary>
/// Starts a program WITHOUT administrator rights, from code that has them.
/// </summary>
/// <remarks>
/// The token of a non-elevated process of the same user in the same session is duplicated,
/// checked (limited elevation type, no app container, medium integrity) and handed to
/// CreateProcessWithTokenW, which starts the program on the interactive desktop.
/// </remarks>
public static class UnelevatedProcess
{
    private const string MediumIntegritySid = "S-1-16-8192";
    private const int ErrorNoToken = 1008;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenAssignPrimary = 0x0001;
    private const uint TokenDuplicate = 0x0002;
    private const uint TokenQuery = 0x0008;
    private const uint TokenAdjustDefault = 0x0080;
    private const uint TokenAdjustSessionId = 0x0100;
    private const int TokenElevationType = 18;
    private const int TokenIntegrityLevel = 25;
    private const int TokenIsAppContainer = 29;
    // TOKEN_ELEVATION_TYPE values from winnt.h.
    private const int TokenElevationTypeFull = 2;

    private static readonly string[] PreferredDonors = { "sihost", "ctfmon", "taskhostw", "RuntimeBroker" };

    /// <summary>
    /// The position of the process name in PreferredDonors; unlisted names come last.
    /// </summary>
    private static int Preference(string processName)
    {
        var index = Array.FindIndex(
            PreferredDonors,
            name => string.Equals(name, processName, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : PreferredDonors.Length;
    }

    /// <remarks>
    /// A process can vanish between GetProcesses and the session check; that is a "no", not an
    /// error that should derail the search.
    /// </remarks>
    private static int SafeSessionId(Process process)
    {
        try
        {
            return process.SessionId;
        }
        catch
        {
            return -1;
        }
    }

    private const int TokenElevationTypeLimited = 3;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint desiredAccess, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, out int information, int length, out int returnLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, IntPtr information, int length, out int returnLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(
        SafeAccessTokenHandle existingToken, uint desiredAccess, IntPtr tokenAttributes,
        int impersonationLevel, int tokenType, out SafeAccessTokenHandle newToken);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithTokenW(
        SafeAccessTokenHandle token, int logonFlags, string? applicationName, string? commandLine,
        int creationFlags, IntPtr environment, string? currentDirectory, ref STARTUPINFO startupInfo,
        out PROCESS_INFORMATION processInformation);

    /// <summary>True when the CURRENT process runs with administrator rights (full, not filtered).</summary>
    public static bool IsCurrentProcessElevated
    {
        get
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                return GetInt(identity.AccessToken, TokenElevationType) == TokenElevationTypeFull;
            }
            catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>Starts the program at the fully-qualified path under the interactive user.</summary>
    /// <exception cref="Win32Exception">No usable user token, or the launch itself failed.</exception>
    public static void Start(string fileName, string? workingDirectory = null)
    {
        using var userToken = FindUserToken() ?? throw new Win32Exception(ErrorNoToken, "No non-elevated process of the user found in this session.");

        var startup = new STARTUPINFO
        {
            cb = Marshal.SizeOf<STARTUPINFO>(),
            lpDesktop = @"winsta0\default",
        };

        if (!CreateProcessWithTokenW(
            userToken, 0, fileName, null, 0, IntPtr.Zero, workingDirectory, ref startup, out var processInfo))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessWithTokenW failed.");
        }

        CloseHandle(processInfo.hThread);
        CloseHandle(processInfo.hProcess);
    }

    /// <summary>The first usable token among the processes of this session.</summary>
    /// <remarks>The processes named in PreferredDonors are tried first, in that order.</remarks>
    private static SafeAccessTokenHandle? FindUserToken()
    {
        SecurityIdentifier user;
        using (var identity = WindowsIdentity.GetCurrent())
        {
            user = identity.User!;
        }

        int session;
        using (var current = Process.GetCurrentProcess())
        {
            session = current.SessionId;
        }

        var candidates = Process.GetProcesses();
        try
        {
            var ordered = candidates
                .Where(p => SafeSessionId(p) == session)
                .OrderBy(p => Preference(p.ProcessName));

            foreach (var process in ordered)
            {
                var token = TryDuplicateUserToken(process.Id, user);
                if (token is not null)
                {
                    Internals.Log?.Info($"Unelevated start: using the token of {process.ProcessName} ({process.Id})");
                    return token;
                }
            }
        }
        finally
        {
            foreach (var process in candidates) process.Dispose();
        }

        return null;
    }

    /// <summary>Same user, LIMITED elevation type, no app container and a medium integrity level, or null.</summary>
    private static SafeAccessTokenHandle? TryDuplicateUserToken(int processId, SecurityIdentifier user)
    {
        using var processHandle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (processHandle.IsInvalid) return null;

        if (!OpenProcessToken(processHandle, TokenAssignPrimary | TokenDuplicate | TokenQuery, out var source))
        {
            return null;
        }

        using (source)
        {
            try
            {
                // Only the filtered token of a split-token account qualifies.
                if (GetInt(source, TokenElevationType) != TokenElevationTypeLimited) return null;

                // App-container tokens are refused.
                if (GetInt(source, TokenIsAppContainer) != 0) return null;

                // The integrity level is checked explicitly rather than implied by the type.
                if (GetIntegrityLevel(source) != MediumIntegritySid) return null;

                using var identity = new WindowsIdentity(source.DangerousGetHandle());
                if (user is null || identity.User != user) return null;
            }
            catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException or ArgumentException or SecurityException)
            {
                return null;
            }

            if (!DuplicateTokenEx(
                source, TokenAssignPrimary | TokenDuplicate | TokenQuery | TokenAdjustDefault | TokenAdjustSessionId,
                IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var duplicate))
            {
                return null;
            }

            return duplicate;
        }
    }

    private static int GetInt(SafeAccessTokenHandle token, int informationClass)
    {
        if (!GetTokenInformation(token, informationClass, out var value, sizeof(int), out _))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        return value;
    }

    private static string GetIntegrityLevel(SafeAccessTokenHandle token)
    {
        GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out var required);
        if (required <= 0) throw new Win32Exception(Marshal.GetLastWin32Error());

        var buffer = Marshal.AllocHGlobal(required);
        try
        {
            if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, required, out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // TOKEN_MANDATORY_LABEL is one SID pointer plus its attributes, so the pointer itself
            // locates the level directly: one place to read rather than a struct to mirror and
            // keep in step with the platform's layout.
            return new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
