using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Install;


/// <summary>
///   Enumerates the possible architecture types of an application.
/// </summary>
public enum ToolArchitecture
{
   /// <summary>
   /// Each version of a manifest may list each architecture only once.
   /// </summary>
   X86,
   X64,
   Arm64
}
