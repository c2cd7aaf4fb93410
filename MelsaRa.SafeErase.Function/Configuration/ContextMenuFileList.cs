using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Enumeration;
using System.Security.Cryptography;
using System.Text;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>The file list of the shell extension.</summary>
/// <remarks>
/// The selection of a context menu erase travels as UTF-16 lines in a file of the temporary folder.
/// </remarks>
public static class ContextMenuFileList
{
  /// <summary>It indicates a file list in the command line.</summary>
  public const string ListPrefix = "/FILELIST:";

  /// <summary>It indicates the SHA-256 of the file list in the command line.</summary>
  public const string HashPrefix = "/FILELISTSHA256:";

  /// <summary>The largest file list that is read.</summary>
  internal const long MaxSize = 64L * 1024 * 1024;

  /// <summary>The file name pattern of a file list.</summary>
  private const string NamePattern = "OOSafeErase-*.lst";

  /// <summary>Whether the file list is kept after the erase.</summary>
  public static bool KeepOnExit { get; set; }

  /// <summary>Whether the argument is a file list.</summary>
  public static bool IsListArgument(string arg) =>
    arg.StartsWith(ListPrefix, StringComparison.OrdinalIgnoreCase);

  /// <summary>Whether the argument is the hash of a file list.</summary>
  public static bool IsHashArgument(string arg) =>
    arg.StartsWith(HashPrefix, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Reads the file list after checking its location, its size and its SHA-256.
  /// </summary>
  /// <param name="listPath">The file list path.</param>
  /// <param name="sha256Hex">The SHA-256 the shell extension wrote alongside (HashPrefix).</param>
  /// <returns>The file paths for FileList.Add.</returns>
  public static IReadOnlyList<string> Read (string listPath, string sha256Hex) =>
    Read (listPath, sha256Hex, Path.GetTempPath());

  /// <summary>
  /// Every refusal and every read failure returns an empty list instead of throwing, so the caller
  /// then has no paths to erase.
  /// </summary>
  internal static IReadOnlyList<string> Read (string listPath, string sha256Hex, string tempFolder)
  {
    if (!IsListLocation (listPath, tempFolder))
    {
      Logging.Internals.Log?.Warning ($"Context menu list refused, not a list of the shell extension: {listPath}");
      return Array.Empty<string>();
    }
    // A SHA-256 in hex is 64 characters. A null hash also fails here, because null?.Length is null
    // and not 64.
    if (sha256Hex?.Length != 64)
    {
      Logging.Internals.Log?.Warning ($"Context menu list refused, no hash: {listPath}");
      return Array.Empty<string>();
    }

    try
    {
      // A reparse point is refused before the file is opened, so the bytes read come from the file
      // itself and not from a link target.
      if (File.GetAttributes (listPath).HasFlag (FileAttributes.ReparsePoint))
      {
        Logging.Internals.Log?.Warning ($"Context menu list refused, it is a link: {listPath}");
        return Array.Empty<string>();
      }

      // Other writers are shut out while the file is open, so the bytes hashed are the bytes
      // parsed. FileShare.Delete still lets the file be deleted meanwhile.
      using (FileStream stream = new (listPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
      {
        // The 64 MiB cap bounds the array allocated below.
        if (stream.Length > MaxSize)
          Logging.Internals.Log?.Warning ($"Context menu list refused, {stream.Length} bytes: {listPath}");
        else
        {
          byte[] data = new byte[stream.Length];
          // A file that shrinks after Length was read ends in EndOfStreamException, an
          // IOException, which the handler below catches.
          stream.ReadExactly (data);
          // Case is ignored because Convert.ToHexString yields upper case and the given hash may
          // be lower case.
          if (!string.Equals (Convert.ToHexString (SHA256.HashData (data)), sha256Hex, StringComparison.OrdinalIgnoreCase))
            Logging.Internals.Log?.Warning ($"Context menu list refused, it was changed after the shell extension wrote it: {listPath}");
          else
          {
            // format: \r\n or \n
            List<string> paths = new ();
            // Empty lines are dropped, so "a\r\nb\r\n" gives ["a", "b"] with no trailing empty
            // path.
            paths.AddRange (Encoding.Unicode.GetString (data).Split ('\n').Select (line => line.TrimEnd ('\r')).Where (line => line.Length > 0));
            return paths;
          }
        }
      }
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      Logging.Internals.Log?.Warning ($"Context menu list could not be read: {listPath}: {exception.Message}");
    }
    return Array.Empty<string>();
  }

  /// <summary>
  /// Whether the path could have come from the shell extension.
  /// </summary>
  /// <remarks>
  /// Only a fully qualified path directly in the temporary folder that matches the name pattern is accepted.
  /// </remarks>
  internal static bool IsListLocation (string listPath, string tempFolder)
  {
    try
    {
      // The full-qualification test comes first so a relative path is never resolved against the
      // current directory. Trailing backslashes are trimmed so "C:\Temp\" equals "C:\Temp", and
      // the name pattern ignores case.
      return
        Path.IsPathFullyQualified (listPath) &&
        string.Equals (Path.GetDirectoryName (Path.GetFullPath (listPath))?.TrimEnd ('\\'),
                       Path.GetFullPath (tempFolder).TrimEnd ('\\'),
                       StringComparison.OrdinalIgnoreCase) &&
        FileSystemName.MatchesSimpleExpression (NamePattern, Path.GetFileName (listPath), true);
    }
    catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
    {
      // The argument is not put into the log, it could hold a path of the user.
      return false;
    }
  }

  /// <summary>
  /// Deletes the file list named in the command line, unless KeepOnExit is set.
  /// </summary>
  public static void DeleteUsedList (IReadOnlyList<string> commandLineArgs)
  {
    if (KeepOnExit)
      return;

    // Element 0 is the program path. When several list arguments are given, the last one is taken.
    string argument = commandLineArgs.Skip (1).LastOrDefault (IsListArgument);
    string listPath = argument?[ListPrefix.Length..].Trim ('"');

    // This is the same location check as in Read, so only a file directly in the temporary folder
    // that matches the pattern is ever deleted.
    if (listPath is null || !IsListLocation (listPath, Path.GetTempPath()))
      return;

    try
    {
      File.Delete (listPath);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      Logging.Internals.Log?.Info ($"Context menu list could not be deleted: {listPath}: {exception.Message}");
    }
  }
}
