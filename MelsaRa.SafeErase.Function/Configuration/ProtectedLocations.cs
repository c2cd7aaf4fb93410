using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The locations that are never erased as a whole: volume roots, system locations and user profiles.
/// </summary>
public static class ProtectedLocations
{
  /// <summary>Whether the path is a protected location, which an erase refuses.</summary>
  public static bool IsProtected (string path) => LinkTargetPolicy.IsProtected (path);
}
