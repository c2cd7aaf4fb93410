namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The functions of the context menu of the shell extension.
/// </summary>
public enum ContextMenuFunction
{
  None,
  EraseFiles,
  EmptyRecycleBin
}
