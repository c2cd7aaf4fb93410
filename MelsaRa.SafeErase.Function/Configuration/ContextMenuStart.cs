using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// Which function a start from the context menu of the shell extension asks for.
/// </summary>
/// <remarks>
/// Asked for the recycler and nothing else, it empties the recycler; asked for an erase of selected
/// files, it erases the selection. Only silent starts are taken for a context menu selection.
/// </remarks>
public static class ContextMenuStart
{
  /// <summary>Which context menu function the command line asks for.</summary>
  public static ContextMenuFunction Determine (IReadOnlyList<string> commandLineArgs, bool isRecoveryEnvironment)
  {
    // Element 0 is the program path, so a count below 2 means no arguments. A recovery environment
    // never yields a context menu function.
    if (isRecoveryEnvironment || commandLineArgs.Count < 2)
      return ContextMenuFunction.None;

    // A start carrying a switch of its own is no context menu selection.
    if (commandLineArgs.Skip (1).Any (arg => IsOneOf (arg,
          CommandLineArgs.FreeSpaceCommandLineArgument,
          CommandLineArgs.InstallCommandLineArgument,
          CommandLineArgs.UninstallCommandLineArgument) ||
        arg.StartsWith (CommandLineArgs.PrepareUninstallCommandLineArgument, StringComparison.OrdinalIgnoreCase)))
      return ContextMenuFunction.None;

    CommandLineParseResult parseResult = CommandLineInitializer.ParseArguments (commandLineArgs.ToArray());
    // A start that does not parse, or is not silent, is not taken.
    if (!parseResult.Success || !parseResult.IsSilentMode)
      return ContextMenuFunction.None;

    // A file list path counts as a selection even without any single path on the command line.
    bool selectionErase = parseResult.FileShredder && (RawFilePaths (parseResult).Any() || parseResult.FileListPath is not null);

    // A start that asks for both the recycler and a selection is neither one.
    if (selectionErase && parseResult.WipeRecycler)
      return ContextMenuFunction.None;

    if (parseResult.WipeRecycler)
      return ContextMenuFunction.EmptyRecycleBin;

    if (!selectionErase)
      return ContextMenuFunction.None;

    return ContextMenuFunction.EraseFiles;
  }

  /// <summary>
  /// The usable file paths of a command line, each once.
  /// </summary>
  public static IReadOnlyList<string> FilePaths (IReadOnlyList<string> commandLineArgs) =>
    FilePaths (CommandLineInitializer.ParseArguments (commandLineArgs.ToArray()));

  private static IReadOnlyList<string> FilePaths (CommandLineParseResult parseResult)
  {
    List<string> paths = new ();
    // Duplicates are found ignoring case; the first spelling and the original order are kept.
    paths.AddRange (RawFilePaths (parseResult).Where (CommandLinePaths.IsUsable).Distinct (StringComparer.OrdinalIgnoreCase));
    return paths;
  }

  /// <summary>
  /// The file paths of a parse result: trimmed of quotes and leading spacing, and not the switches.
  /// </summary>
  private static IEnumerable<string> RawFilePaths (CommandLineParseResult parseResult) =>
    parseResult.FilePaths
               .Select (path => path.TrimStart().Trim ('"').TrimStart())
               .Where (path => path.Length > 0 && !path.StartsWith ('/'));

  private static bool IsOneOf (string arg, params string[] switches) =>
    switches.Any (value => arg.Equals (value, StringComparison.OrdinalIgnoreCase));
}
