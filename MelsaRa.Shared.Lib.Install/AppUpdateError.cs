namespace MelsaRa.Shared.Lib.Install;


/// <summary>
///   Why a software update could not (yet) be downloaded or installed.
/// </summary>
public enum AppUpdateError
{
   /// <summary>
   ///   No network path to a package source; the application itself keeps running.
   /// </summary>
   NoConnection,

   /// <summary>
   ///   The source answered but no newer version is available, or the package is
   ///   missing, unsigned or from an untrusted origin.
   /// </summary>
   NoAnswer,

   /// <summary>
   ///   No package for this machine: the update is for another architecture.
   /// </summary>
   NotForThisMachine,

   /// <summary>
   ///   The package cannot be applied in its packaging style.
   /// </summary>
   CannotApplyStyle,

   /// <summary>
   ///   The package could not be fetched.
   /// </summary>
   DownloadFailed,

   /// <summary>
   ///   The package failed SHA-256 or Authenticode verification.
   /// </summary>
   VerificationFailed,

   /// <summary>
   ///   The application declined to cede control of its files.
   /// </summary>
   ExchangeDeclined,

   /// <summary>
   ///   The exchange with the application failed.
   /// </summary>
   ExchangeFailed
}


/// <summary>
///   The recommended next step for the user after an update check.
/// </summary>
public enum AppUpdateOutcome
{
   /// <summary>
   ///   No check has run yet.
   /// </summary>
   NotChecked,

   /// <summary>
   ///   The installed version is the offered one.
   /// </summary>
   Current,

   /// <summary>
   ///   A newer version is available.
   /// </summary>
   UpdateAvailable,

   /// <summary>
   ///   No network path to the update source; keep running.
   /// </summary>
   NoConnection,

   /// <summary>
   ///   The update source answered but offered nothing usable.
   /// </summary>
   NoAnswer
}


/// <summary>
///   The user-relevant state of an application update - what a surface shows.
/// </summary>
public enum AppUpdateState
{
   /// <summary>
   ///   No check has run yet.
   /// </summary>
   Unknown,

   /// <summary>
   ///   A check is running.
   /// </summary>
   Checking,

   /// <summary>
   ///   The installed version is the offered one.
   /// </summary>
   UpToDate,

   /// <summary>
   ///   A newer version is offered.
   /// </summary>
   UpdateAvailable,

   /// <summary>
   ///   A download is running.
   /// </summary>
   Downloading,

   /// <summary>
   ///   The package is verified and staged.
   /// </summary>
   ReadyToInstall,

   /// <summary>
   ///   Installing.
   /// </summary>
   Installing,

   /// <summary>
   ///   The action failed.
   /// </summary>
   Failed
}
