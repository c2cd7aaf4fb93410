/*
 * Fills each range with cryptographically random bytes, so the data written differs on every pass.
 */
using System.Security.Cryptography;

namespace MelsaRa.SafeErase.Function.Core;

public class FillRandom : IFillMethod
{
    public void Fill(byte[] buffer, int offset, int length)
    {
        RandomNumberGenerator.Fill(buffer.AsSpan(offset, length));
    }

    public bool IsConstantBetweenRuns => false;
}
