using System.Globalization;

namespace MelsaRa.SafeErase.CLI;

/// <summary>
/// --serial and --expect-size: a disk is only erased while it is still the disk the script means.
/// </summary>
internal static class CliDiskGuard
{
    /// <summary>Null when nothing is expected or every given value matches; else the error line. A blank --serial is refused.</summary>
    public static string Check(string target, string actualSerial, long actualSize, string expectedSerial, long? expectedSize)
    {
        // An empty variable in a script must not turn the guard off
        if (expectedSerial != null && string.IsNullOrWhiteSpace(expectedSerial))
            return $"{target} was not erased: --serial is empty; give the serial number as list-disks shows it.";

        if (!string.IsNullOrWhiteSpace(expectedSerial)
            && !string.Equals((actualSerial ?? string.Empty).Trim(), expectedSerial.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return $"{target} has the serial number \"{actualSerial?.Trim()}\", not \"{expectedSerial.Trim()}\". Nothing was erased.";
        }

        if (expectedSize.HasValue && expectedSize.Value != actualSize)
        {
            return $"{target} has {actualSize.ToString(CultureInfo.InvariantCulture)} bytes, not {expectedSize.Value.ToString(CultureInfo.InvariantCulture)}. Nothing was erased.";
        }

        return null;
    }

    /// <summary>A size in whole bytes, as list-disks prints it.</summary>
    public static bool TryParseSize(string text, out long bytes)
    {
        return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out bytes) && bytes > 0;
    }
}
