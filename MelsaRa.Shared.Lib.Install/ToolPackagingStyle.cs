namespace MelsaRa.Shared.Lib.Install;


/// <summary>
///   How a software package is delivered, independent of what the package is about.
///   <see cref="Portable" /> is run as it is; a setup or MSI needs its own installer
///   lifecycle afterwards.
/// </summary>
public enum ToolPackagingStyle
{
   /// <summary>
   ///   A self-contained executable (portable exe), staged by copying.
   /// </summary>
   Portable,

   /// <summary>
   ///   A Microsoft Installer package.
   /// </summary>
   Msi,

   /// <summary>
   ///   An installer package.
   /// </summary>
   Setup
}
