/*
 * Maps only a boxed true to Visible; false, null or any other value gives Collapsed, and
 * converting back throws NotSupportedException.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ConsoleMenu.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
