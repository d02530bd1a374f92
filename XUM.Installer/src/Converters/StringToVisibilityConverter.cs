/*
 * Maps a bound value to WPF visibility for one-way bindings; converting back throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace XUM.Installer.Converters
{
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Whitespace-only strings count as non-empty and stay visible; null and non-string
            // values fall through to Collapsed.
            if (value is string stringValue && !string.IsNullOrEmpty(stringValue))
                return Visibility.Visible;

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
