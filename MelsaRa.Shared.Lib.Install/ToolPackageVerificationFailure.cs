using System;

using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Install;


/// <summary>
///   Why <see cref="ToolPackageVerificationException" /> was thrown: a missing file,
///   and corrupt, unsigned or non-matching content are told apart.
/// </summary>
public enum ToolPackageVerificationFailure
{
   /// <summary>
   ///   The file does not exist: nothing was staged, the transfer failed or the staging
   ///   directory was cleaned up since.
   /// </summary>
   Missing,

   /// <summary>
   ///   The file is not exactly the manifest's size - the corrupt and truncated case of
   ///   an interrupted transfer or a half-written file, checked before the more
   ///   expensive hash.
   /// </summary>
   Size,

   /// <summary>
   ///   The file's SHA-256 is not the one published for it.
   /// </summary>
   Sha256,

   /// <summary>
   ///   The file has no valid Authenticode signature of the publisher.
   /// </summary>
   Signature,

   /// <summary>
   ///   The file is not built for the package's architecture as the manifest states
   ///   (PE machine type).
   /// </summary>
   Architecture,

   /// <summary>
   ///   A <see cref="ToolPackagingStyle.Portable" /> package does not carry the
   ///   manifest's version as its file version.
   /// </summary>
   Version
}
