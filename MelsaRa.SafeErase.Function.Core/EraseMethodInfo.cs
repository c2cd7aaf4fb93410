using System;
using System.Collections.Generic;

namespace MelsaRa.SafeErase.Function.Core;

public static class EraseMethodInfo
{
    public const EraseMethod Default = EraseMethod.Random;

    /// <summary>
    /// Keys are compared ignoring case. TryParse checks aliases before enum names.
    /// </summary>
    public static IReadOnlyDictionary<String, EraseMethod> Aliases { get; } =
        new Dictionary<String, EraseMethod>(StringComparer.OrdinalIgnoreCase)
        {
            ["NistClear"] = EraseMethod.Random,
            ["BsiCon6"] = EraseMethod.Random
        };

    /// <summary>True when overwriting methods of this kind cannot be expected to reach every logical block on the latest storage.</summary>
    public static Boolean IsLegacy(EraseMethod method) =>
        method switch
        {
            EraseMethod.Nsa3 or EraseMethod.Nsa7 or EraseMethod.Bsi or EraseMethod.Gutmann => true,
            _ => false
        };

    /// <summary>True for values that may be stored in settings.</summary>
    public static Boolean IsDefined(EraseMethod method) => Enum.IsDefined(method);

    /// <summary>Parses a stored value. Accepts enum names and legacy display names; unrecognized text yields the default method.</summary>
    public static Boolean TryParse(String? text, out EraseMethod method)
    {
        // Every false return leaves method at Default, so callers can use it without checking the
        // result.
        method = Default;

        if (String.IsNullOrWhiteSpace(text))
            return false;

        String trimmed = text.Trim();
        if (Aliases.TryGetValue(trimmed, out method))
            return true;

        // Enum.TryParse also accepts numbers such as "99". IsDefined rejects values the enum does
        // not name.
        if (Enum.TryParse(trimmed, ignoreCase: true, out method) && Enum.IsDefined(method))
            return true;

        method = Default;
        return false;
    }
}
