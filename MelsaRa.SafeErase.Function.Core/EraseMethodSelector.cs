using System;

namespace MelsaRa.SafeErase.Function.Core;

public static class EraseMethodSelector
{
    /// <summary>
    /// Both flags must be true. A single non-SSD target keeps configuredMethod.
    /// </summary>
    public static EraseMethod ResolveMethod(
        EraseMethod configuredMethod,
        Boolean allTargetsAreSSD,
        Boolean solidEraseEnabled)
    {
        // SSD wear-leveling makes repeated overwrite passes unreliable, so the
        // Solid method is applied to the whole job when every target is
        // SSD-backed.
        if (allTargetsAreSSD && solidEraseEnabled)
            return EraseMethod.Solid;

        return configuredMethod;
    }
}
