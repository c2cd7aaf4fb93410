using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.Shared.Lib.UI.Converter;

/// <summary>The colours of a <see cref="PillTone"/>: background, border and text.</summary>
internal static class PillToneColors
{
    public static (Color Background, Color Border, Color Foreground) Of(PillTone tone) => tone switch
    {
        PillTone.Success => (Color.FromRgb(0xEC, 0xFD, 0xF5), Color.FromRgb(0x6E, 0xE7, 0xB7), Color.FromRgb(0x04, 0x78, 0x57)),
        PillTone.Positive => (Color.FromRgb(0xEF, 0xF6, 0xFF), Color.FromRgb(0x93, 0xC5, 0xFD), Color.FromRgb(0x1D, 0x4E, 0xD8)),
        PillTone.Info => (Color.FromRgb(0xF0, 0xF9, 0xFF), Color.FromRgb(0x7D, 0xD3, 0xFC), Color.FromRgb(0x03, 0x69, 0xA1)),
        PillTone.Warning => (Color.FromRgb(0xFF, 0xFB, 0xEB), Color.FromRgb(0xFC, 0xD3, 0x4D), Color.FromRgb(0xB4, 0x53, 0x09)),
        PillTone.Critical => (Color.FromRgb(0xFE, 0xF2, 0xF2), Color.FromRgb(0xFC, 0xA5, 0xA5), Color.FromRgb(0xB9, 0x1C, 0x1C)),
        _ => (Color.FromRgb(0xF3, 0xF4, 0xF6), Color.FromRgb(0xD1, 0xD5, 0xDB), Color.FromRgb(0x37, 0x41, 0x51)),
    };

    public static object Brush(object value, Func<(Color Background, Color Border, Color Foreground), Color> pick)
    {
        var brush = new SolidColorBrush(pick(Of(value is PillTone tone ? tone : PillTone.Neutral)));
        brush.Freeze();
        return brush;
    }
}

/// <summary>PillTone → background brush.</summary>
public class PillToneToBackgroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => PillToneColors.Brush(value, c => c.Background);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>PillTone → border brush.</summary>
public class PillToneToBorderConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => PillToneColors.Brush(value, c => c.Border);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>PillTone → text brush.</summary>
public class PillToneToForegroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => PillToneColors.Brush(value, c => c.Foreground);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
