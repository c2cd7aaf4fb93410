/*
 * Repeats a caller's byte pattern across buffers and keeps the pattern position between Fill
 * calls, so chunks continue the sequence. For example, pattern AB filling 3 then 2 bytes writes
 * ABA then BA. Only one-byte patterns repeat between runs.
 */
namespace MelsaRa.SafeErase.Function.Core;

public class FillUserPattern : IFillMethod
{
    private readonly byte[] _pattern;
    private int _phase;

    public FillUserPattern(byte[] pattern)
    {
        if (pattern == null || pattern.Length == 0)
        {
            throw new ArgumentException("Pattern cannot be null or empty.", nameof(pattern));
        }

        _pattern = pattern;
    }

    public void Fill(byte[] buffer, int offset, int length)
    {
        int phase = _phase;
        for (int i = 0; i < length; i++)
        {
            buffer[offset + i] = _pattern[phase];
            phase = (phase + 1) % _pattern.Length;
        }
        _phase = phase;
    }

    public bool IsConstantBetweenRuns => _pattern.Length == 1;

    public ReadOnlyMemory<byte> Pattern => _pattern;
}
