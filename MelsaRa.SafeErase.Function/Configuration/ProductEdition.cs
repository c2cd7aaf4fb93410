namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The editions of the product.
/// </summary>
public enum ProductEdition
{
  /// <summary>The ordinary edition, under a licence of its own.</summary>
  Standard,

  /// <summary>The edition that is part of BlueCon and covered by its licence.</summary>
  BlueCon
}
