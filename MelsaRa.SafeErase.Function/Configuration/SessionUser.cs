using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The account the process runs as and the user signed in to its session. Started as another user, the
/// traces in the profile of the signed-in user cannot be erased.
/// </summary>
public static class SessionUser
{
  private const int WTSUserName = 5;
  private const int WTSDomainName = 7;
  private static readonly IntPtr CurrentServer = IntPtr.Zero;
  private const int CurrentSession = -1;

  private static readonly Lazy<string> ProcessUser = new (() => WindowsIdentity.GetCurrent().Name);
  private static readonly Lazy<string> SessionUserAccount = new (ReadSessionUser);

  /// <summary>The account of the process (DOMAIN\user).</summary>
  public static string ProcessUserName => ProcessUser.Value;

  /// <summary>The user signed in to the session of the process (DOMAIN\user); empty when there is none.</summary>
  public static string SessionUserName => SessionUserAccount.Value;

  /// <summary>Whether the process runs as another account than the user signed in to its session.</summary>
  public static bool IsOtherUser =>
    SessionUserName.Length > 0 && !string.Equals (ProcessUserName, SessionUserName, StringComparison.OrdinalIgnoreCase);

  /// <summary>Whether the task erases traces in the profile of one user: browser and Windows traces, the
  /// temporary files, the picture preview cache and the recycle bin, and the tasks below them.</summary>
  public static bool IsPerUserTask (BaseTask task)
  {
    for (BaseTask? current = task; current is not null; current = current.Parent)
    {
      if (current is DeleteInternetFilesTask or DeleteWindowsAndAppFilesTask or DeleteTempWindowsFilesTask
          or DeletePicturePreviewCacheTask or DeleteRecyclerTask)
        return true;
    }

    return false;
  }

  private static string ReadSessionUser()
  {
    string user = QuerySession (WTSUserName);
    if (user.Length == 0)
      return string.Empty;

    string domain = QuerySession (WTSDomainName);
    return domain.Length == 0 ? user : domain + "\\" + user;
  }

  private static string QuerySession (int infoClass)
  {
    if (!WTSQuerySessionInformation (CurrentServer, CurrentSession, infoClass, out IntPtr buffer, out _))
      return string.Empty;

    try
    {
      return Marshal.PtrToStringUni (buffer) ?? string.Empty;
    }
    finally
    {
      WTSFreeMemory (buffer);
    }
  }

  [DllImport ("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  [return: MarshalAs (UnmanagedType.Bool)]
  private static extern bool WTSQuerySessionInformation (IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

  [DllImport ("wtsapi32.dll")]
  private static extern void WTSFreeMemory (IntPtr memory);
}
