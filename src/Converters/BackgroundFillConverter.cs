using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DralaFen.App.Converters;

/// <summary>
/// A slot's background fill hex (e.g. "#1E1E1E") to the brush behind it, as
/// OutputWindow.SetBackgroundFill paints it: blank or unparseable text gives black.
/// </summary>
public class BackgroundFillConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrWhiteSpace(hex))
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
            }
            catch
            {
                // A parse failure leaves the fill black, as on the output.
            }
        }
        return Brushes.Black;
    }

    // The binding is one-way (slot to brush); nothing converts back.
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
