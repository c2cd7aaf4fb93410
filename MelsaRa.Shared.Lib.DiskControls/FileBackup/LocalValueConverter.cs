/*
 * Turns a total and a cloud part from a multi-binding into the local remainder, formatted as a
 * count or a byte size.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup
{
    /// <summary>
    /// Formats the local portion of a cloud-aware total, from a (Total, CloudComponent) multi-binding.
    /// Returns a raw number when <c>ConverterParameter</c> is <c>count</c>, otherwise a size string.
    /// </summary>
    public sealed class LocalValueConverter : IMultiValueConverter
    {
        public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Nothing is shown until the total is known. A missing or null cloud value counts as
            // 0.
            if (values == null || values.Length < 1 || values[0] == null)
                return string.Empty;

            long total = ToLong(values[0]);
            long cloud = values.Length > 1 ? ToLong(values[1]) : 0L;
            // Clamped at 0: a total of 10 with a cloud part of 4 gives 6, and a total of 3 with a
            // cloud part of 5 gives 0.
            long local = Math.Max(0L, total - cloud);

            return string.Equals(parameter as string, "count", StringComparison.OrdinalIgnoreCase)
                ? Converter.PrettyNumberConverter(local)
                : Converter.ConvertBytes(local, 2, false);
        }

        public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();

        private static long ToLong(object? v)
        {
            if (v == null) return 0L;
            if (v is long l) return l;
            if (v is int i) return i;
            // Other types, such as strings, are parsed with invariant culture, and anything
            // unparsable counts as 0.
            return long.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var r) ? r : 0L;
        }
    }
}
