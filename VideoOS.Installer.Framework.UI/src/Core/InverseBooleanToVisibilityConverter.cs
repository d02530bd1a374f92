/*
 * Binding converter that shows an element when the source is false or null and collapses it when
 * the source is true. It wraps WPF's BooleanToVisibilityConverter and inverts its result.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace VideoOS.Installer.Framework.UI.Core
{
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        private System.Windows.Controls.BooleanToVisibilityConverter _converter = new System.Windows.Controls.BooleanToVisibilityConverter();
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (_converter.Convert(value, targetType, parameter, culture) as Visibility? ?? Visibility.Visible) == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Visible maps back to false, and Collapsed or Hidden map back to true.
            return !(_converter.ConvertBack(value, targetType, parameter, culture) as bool? ?? false);
        }
    }
}
