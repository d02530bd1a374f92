/*
 * Binding converter that flips a boolean, for example to disable a control while a flag is true.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace VideoOS.Installer.Framework.UI.Core
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Convert.ToBoolean maps null to false, so a null source gives true.
            var safeValue = System.Convert.ToBoolean(value);

            return safeValue?false : true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
