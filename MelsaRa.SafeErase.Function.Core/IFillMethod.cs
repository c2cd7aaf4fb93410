namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// Generic way for filling an item with an overwrite pattern.
/// </summary>
public interface IFillMethod
{
    /// <summary>Fills <paramref name="length"/> bytes of <paramref name="buffer"/> from <paramref name="offset"/> with the pattern.</summary>
    void Fill(byte[] buffer, int offset, int length);

    /// <summary>
    /// True if every call of Fill delivers the same bytes.
    /// </summary>
    bool IsConstantBetweenRuns { get; }
}
