using System.Globalization;

namespace MelsaRa.Shared.Lib.UI.Converter;

/// <summary>Formats sizes and counts for display.</summary>
public static class Converter
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

    /// <summary>
    /// A byte count as a human-readable size in units of 1024 ("1.50 GB").
    /// </summary>
    /// <param name="decimals">Decimal places of the value (bytes are shown without).</param>
    /// <param name="trimZeros">True drops trailing zeros of the decimals ("1.5 GB"), for sizes in running
    /// text; false keeps them, so sizes in a column line up.</param>
    public static string? ConvertBytes(ulong bytes, int decimals, bool trimZeros)
    {
        double value = bytes;
        int unit = 0;
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        if (unit == 0)
        {
            return bytes.ToString("N0", CultureInfo.CurrentCulture) + " " + Units[0];
        }

        string format = trimZeros ? "0." + new string('#', decimals) : "F" + decimals;
        return value.ToString(format, CultureInfo.CurrentCulture) + " " + Units[unit];
    }

    /// <inheritdoc cref="ConvertBytes(ulong, int, bool)"/>
    public static string? ConvertBytes(long bytes, int decimals, bool trimZeros)
    {
        return bytes < 0
            ? "-" + ConvertBytes((ulong)(-bytes), decimals, trimZeros)
            : ConvertBytes((ulong)bytes, decimals, trimZeros);
    }

    /// <summary>A count with digit grouping ("1,234,567").</summary>
    public static string PrettyNumberConverter(long number)
    {
        return number.ToString("N0", CultureInfo.CurrentCulture);
    }
}
