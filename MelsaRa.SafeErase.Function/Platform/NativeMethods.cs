using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Platform;

/// <summary>
/// Windows functions and the prompt types of the erase engine.
/// </summary>
public static class NativeMethods
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint FindWindow(string? lpClassName, string lpWindowName);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(nint hWnd, int nCmdShow);

    /// <summary>Why the engine asks the user.</summary>
    public enum ESafeErasePrompt
    {
        sepForceDismount,
        sepSecuremoveFileExisting,
        sepSecuremoveReadonly,
        sepSecuremoveSystemfile
    }

    /// <summary>The answer of the user to a prompt of the engine.</summary>
    public enum ESafeErasePromptAnswer
    {
        sepaUnknown,
        sepaAllow,
        sepaAllowAllways,
        sepaContinue,
        sepaIgnore,
        sepaRetry
    }

    /// <summary>A prompt of the engine.</summary>
    public struct PROMPT_CALLBACK
    {
        public int iDiskId;
        public int iRegionId;
        public ESafeErasePrompt iPromptReason;
        public string szFilepath;
    }
}
