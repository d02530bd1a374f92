using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VideoOS.Installation.Manager.Client.MVVM.Converters
{
    /// <summary>
    /// Multi value converter that converts a segment type and the selected segment to a boolean that is true when both match
    /// </summary>
    public class SegmentTypeToBoolMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Fewer than two bound values never match.
            if (values.Length < 2)
                return false;

            // Compares string forms, so null matches null, and an enum value matches a string
            // holding its name.
            var type = values[0]?.ToString();
            var selected = values[1]?.ToString();

            return type == selected;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Both branches return DoNothing, so toggling the target never writes back to either
            // source.
            if (value is bool flag && flag == true)
            {
                return new object[]
                {
                    Binding.DoNothing,
                    Binding.DoNothing
                };
            }

            return new object[] { Binding.DoNothing, Binding.DoNothing };
        }
    }
}
