/*
 * Fills ranges with one byte value, picked at random once per instance when none is given, so
 * every pass writes the same value.
 */
namespace MelsaRa.SafeErase.Function.Core;

public class FillChar : IFillMethod
{
    private readonly byte _fillByte;

    public FillChar(byte? fillByte = null)
    {
        _fillByte = fillByte ?? (byte)Random.Shared.Next(256);
    }

    public void Fill(byte[] buffer, int offset, int length)
    {
        Array.Fill(buffer, _fillByte, offset, length);
    }

    public bool IsConstantBetweenRuns => true;

    public byte FillByte => _fillByte;
}
