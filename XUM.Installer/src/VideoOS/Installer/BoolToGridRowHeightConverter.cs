/*
 * One-way WPF converter that sizes a grid row from a bool: true gives an Auto row, false a
 * zero-height row that hides it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VideoOS.Installer
{
    [ValueConversion(typeof(bool), typeof(GridLength))]
    public class BoolToGridRowHeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double rowHeight = 1;

            // A missing or unparseable parameter keeps the default of 1.
            if (parameter != null && double.TryParse(parameter.ToString(), out double p))
            {
                rowHeight = p;
            }

            // The cast throws when the bound value is null or not a bool.
            return ((bool)value) ? new GridLength(rowHeight, GridUnitType.Auto) : new GridLength(0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
