using System;
using System.Collections.Generic;

namespace MelsaRa.SafeErase.Function.Core;

public static class EraseMethodFactory
{
    /// <summary>
    /// Writers are returned in pass order. customPasses applies only to Random, and null means one
    /// pass.
    /// </summary>
    public static List<IFillMethod> CreateFillMethods(EraseMethod method, Int32? customPasses = null)
    {
        List<IFillMethod> writers = new List<IFillMethod>();

        switch (method)
        {
            case EraseMethod.Zeros:
                writers.Add(new FillChar(0));
                break;

            // NSA 3-pass: random, zero, random.
            case EraseMethod.Nsa3:
                writers.Add(new FillRandom());
                writers.Add(new FillChar(0));
                writers.Add(new FillRandom());
                break;

            // NSA 7-pass: pattern, zero, one, random, zero, one, random.
            case EraseMethod.Nsa7:
                writers.Add(new FillChar(246));
                writers.Add(new FillChar(0));
                writers.Add(new FillChar(255));
                writers.Add(new FillRandom());
                writers.Add(new FillChar(0));
                writers.Add(new FillChar(255));
                writers.Add(new FillRandom());
                break;

            // German BSI-2011 High Security style:
            // 0,1,0,1,0 then random (6 writes).
            case EraseMethod.Bsi:
                writers.Add(new FillChar(0));
                writers.Add(new FillChar(255));
                writers.Add(new FillChar(0));
                writers.Add(new FillChar(255));
                writers.Add(new FillChar(0));
                writers.Add(new FillRandom());
                break;

            case EraseMethod.Gutmann:
                // 35 passes: 4 random, 27 fixed patterns, 4 random.
                writers.AddRange(CreateGutmannPasses());
                break;

            case EraseMethod.Solid:
                // One random overwrite pass. Applied in place of the selected
                // method when every target is on an SSD (solid-state drive).
                writers.Add(new FillRandom());
                break;

            case EraseMethod.Random:
                // NIST 800-88 Clear is one writing pass.
                Int32 randomPasses = customPasses ?? 1;
                // A customPasses value of zero or less adds no writer, so the check below throws.
                for (Int32 i = 0; i < randomPasses; i++)
                    writers.Add(new FillRandom());
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(method), method, "Unknown erase method.");
        }

        // A pass-bearing method must contain at least one writer; an erase
        // pipeline with zero writers would succeed without overwriting anything.
        if (writers.Count == 0)
        {
            // Only Random with customPasses ≤ 0 can reach this point.
            throw new ArgumentOutOfRangeException(
                nameof(customPasses),
                customPasses,
                "An erase method needs at least one pass.");
        }

        return writers;
    }

    /// <summary>
    /// The iterator yields 4 + 2 + 3 + 16 + 3 + 3 + 4 = 35 fresh writers each time it is
    /// enumerated.
    /// </summary>
    private static IEnumerable<IFillMethod> CreateGutmannPasses()
    {
        // 1-4: Random data
        for (Int32 i = 0; i < 4; i++)
            yield return new FillRandom();

        // 5-31: Specific patterns designed for older MFM/RLL encoding.
        // Modern drives (using PRML) treat these as standard random writes.

        // 5, 6: Simple bitstreams
        yield return new FillChar(0x55); // 01010101
        yield return new FillChar(0xAA); // 10101010

        // 7-9: Remaining 3-bit combinations
        yield return new FillUserPattern([0x92, 0x49, 0x24]); // 100 100 100
        yield return new FillUserPattern([0x49, 0x24, 0x92]); // 010 010 010
        yield return new FillUserPattern([0x24, 0x92, 0x49]); // 001 001 001

        // 10-25: 4-bit combinations (0000 through 1111)
        yield return new FillUserPattern([0x00, 0x00, 0x00]); // 0x00
        yield return new FillUserPattern([0x11, 0x11, 0x11]); // 0x11
        yield return new FillUserPattern([0x22, 0x22, 0x22]); // 0x22
        yield return new FillUserPattern([0x33, 0x33, 0x33]); // 0x33
        yield return new FillUserPattern([0x44, 0x44, 0x44]); // 0x44
        yield return new FillUserPattern([0x55, 0x55, 0x55]); // 0x55
        yield return new FillUserPattern([0x66, 0x66, 0x66]); // 0x66
        yield return new FillUserPattern([0x77, 0x77, 0x77]); // 0x77
        yield return new FillUserPattern([0x88, 0x88, 0x88]); // 0x88
        yield return new FillUserPattern([0x99, 0x99, 0x99]); // 0x99
        yield return new FillUserPattern([0xAA, 0xAA, 0xAA]); // 0xAA
        yield return new FillUserPattern([0xBB, 0xBB, 0xBB]); // 0xBB
        yield return new FillUserPattern([0xCC, 0xCC, 0xCC]); // 0xCC
        yield return new FillUserPattern([0xDD, 0xDD, 0xDD]); // 0xDD
        yield return new FillUserPattern([0xEE, 0xEE, 0xEE]); // 0xEE
        yield return new FillUserPattern([0xFF, 0xFF, 0xFF]); // 0xFF

        // 26-28: RLL (2,7) specific combinations
        yield return new FillUserPattern([0x92, 0x49, 0x24]);
        yield return new FillUserPattern([0x49, 0x24, 0x92]);
        yield return new FillUserPattern([0x24, 0x92, 0x49]);

        // 29-31: RLL (1,7) specific combinations
        yield return new FillUserPattern([0x6D, 0xB6, 0xDB]);
        yield return new FillUserPattern([0xB6, 0xDB, 0x6D]);
        yield return new FillUserPattern([0xDB, 0x6D, 0xB6]);

        // 32-35: Random data
        for (Int32 i = 0; i < 4; i++)
            yield return new FillRandom();
    }
}
