using System.Text.Json;

using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Install;


/// <summary>
///   Why a package feed manifest could not be parsed.
/// </summary>
public enum ToolManifestError
{
   /// <summary>
   ///   Not parseable JSON at all.
   /// </summary>
   InvalidJson,

   /// <summary>
   ///   A required field is absent or of the wrong JSON type.
   /// </summary>
   MissingField,

   /// <summary>
   ///   A <c>schemaVersion</c> this build does not understand.
   /// </summary>
   UnsupportedSchema,

   /// <summary>
   ///   A <c>styleName</c> this bridge does not know.
   /// </summary>
   UnsupportedStyle,

   /// <summary>
   ///   A <c>version</c> that is not <c>major.minor[.build[.revision]]</c>.
   /// </summary>
   InvalidVersion,

   /// <summary>
   ///   An entry of <c>versions</c> whose version does not parse like the top-level
   ///   one.
   /// </summary>
   InvalidChangelog,

   /// <summary>
   ///   No packages at all (top level or in any one change-log entry).
   /// </summary>
   NoPackages,

   /// <summary>
   ///   A package entry that is not an object, is missing a required string field,
   ///   or whose <c>sha256</c> is not 64 hexadecimal digits.
   /// </summary>
   InvalidPackage,

   /// <summary>
   ///   The same architecture twice within one version - the first entry for a version
   ///   is its package, so a second would never be served.
   /// </summary>
   DuplicateArchitecture,

   /// <summary>
   ///   The content is larger than a manifest may be.
   /// </summary>
   TooLarge
}
