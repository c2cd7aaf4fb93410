using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelsaRa.Shared.Lib.Install;

/// <summary>
/// SHA-256 of files.
/// </summary>
public static class SHA
{
    /// <summary>
    /// The SHA-256 of the file's content as hexadecimal digits.
    /// </summary>
    /// <param name="path">The file.</param>
    public static string ComputeFileSha256Hash(string path)
    {
        using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}


/// <summary>
/// Whether a file comes from the publisher.
/// </summary>
public static class OOSignature
{
    /// <summary>
    /// The subject name of the publisher's code signing certificate.
    /// </summary>
    public const string Publisher = "O&O Software GmbH";

    /// <summary>
    /// Checks that the file carries a valid Authenticode signature (<see cref="WinTrust"/>) made with the publisher's certificate.
    /// </summary>
    /// <param name="path">The file.</param>
    /// <returns><c>true</c> if the file is validly signed by <see cref="Publisher"/>; otherwise, <c>false</c>.</returns>
    public static bool IsOurFile(string path)
    {
        try
        {
            if (!WinTrust.IsFileSignedAndValid(path))
                return false;

#pragma warning disable SYSLIB0057
            using X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            return string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), Publisher, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }
}


/// <summary>
/// The Authenticode check of Windows (WinVerifyTrust).
/// </summary>
public static class WinTrust
{
    private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_NONE = 0x10;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// Checks if the file carries an Authenticode signature that Windows trusts.
    /// </summary>
    /// <param name="path">The file.</param>
    /// <returns><c>true</c> if WinVerifyTrust accepts the signature; otherwise, <c>false</c>.</returns>
    public static bool IsFileSignedAndValid(string path)
    {
        IntPtr filePath = Marshal.StringToCoTaskMemUni(path);
        IntPtr fileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = filePath }, fileInfo, false);
            WINTRUST_DATA data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfo,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE,
            };
            IntPtr noWindow = new IntPtr(-1); // INVALID_HANDLE_VALUE: no interactive user
            int result = WinVerifyTrust(noWindow, WintrustActionGenericVerifyV2, ref data);
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(noWindow, WintrustActionGenericVerifyV2, ref data);
            return result == 0;
        }
        finally
        {
            Marshal.FreeCoTaskMem(fileInfo);
            Marshal.FreeCoTaskMem(filePath);
        }
    }
}
