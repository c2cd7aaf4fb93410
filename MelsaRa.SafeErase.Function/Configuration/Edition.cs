namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The edition of this installation.
/// </summary>
public static class Edition
{
  /// <summary>The edition of this installation.</summary>
  public static readonly ProductEdition Current;

  /// <summary>Whether this is the BlueCon edition.</summary>
  public static bool IsBlueCon => Current == ProductEdition.BlueCon;
}
