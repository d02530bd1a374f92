using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VideoOS.Installation.Manager.Client.MVVM.Converters
{
    /// <summary>
    /// Multi-value converter that calculates responsive width based on window width.
    /// Scales between min and max width over a fixed horizontal range (min–max) relative to screen width.
    /// Non-preferred control is empty and same size as preferred so resize works; if non-preferred had content,
    /// preferred could be squeezed to min while non-preferred stayed max, and resize would feel locked.
    /// </summary>
    public class ResponsiveWidthConverter : IMultiValueConverter
    {
        /// <summary>
        /// Converts window width and the other panel's width to responsive width.
        /// Values[0] = window width, Values[1] = the other panel's width (e.g. left panel width when calculating right).
        /// This allows width to increase dynamically during scrolling.
        /// Example 1: ResponsiveWidthConverter 200.0, 280.0
        /// Example 2: ResponsiveWidthConverter 200.0, 280.0, 2560.0
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // values[0] and values[1] must be boxed doubles, otherwise the cast throws.
            double windowWidth = (double)values[0];
            double otherPanelWidth = (double)values[1];
            double minWidth = 200.0;
            double maxWidth = 280.0;
            double referenceWidth = SystemParameters.PrimaryScreenWidth;

            if (parameter is string paramString)
            {
                var parts = paramString.Split(',');
                if (parts.Length >= 2)
                {
                    // A failed parse sets the value to 0, not back to the default.
                    double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out minWidth);
                    double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out maxWidth);
                }
                if (parts.Length >= 3)
                {
                    double.TryParse(parts[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out referenceWidth);
                }
            }

            // Use max(windowWidth, otherPanelWidth) so responsiveWidth grows during scroll (safe when initial calc had 0).
            windowWidth = Math.Max(windowWidth, otherPanelWidth);
            // Panels share fixed space in horizontal stack: window width = leftWidth + rightWidth.
            // So right = window width - left width; use otherPanelWidth (left) so both panels have a valid raw range
            // and manual splitter drag can increase this panel's width (same formula for both).
            double denominator = referenceWidth - otherPanelWidth;
            // A reference width at or below the other panel's width leaves no range to scale over,
            // so the minimum width is returned.
            if (denominator <= 0)
            {
                return minWidth;
            }
            // For example, with the 200/280 defaults, a window of 1400, another panel of 400 and a
            // reference of 2400, the ratio is 0.5, giving 240.
            double calculatedWidth = minWidth + ((windowWidth - otherPanelWidth) / denominator) * (maxWidth - minWidth);
            // Clamp to min-max range
            return Math.Min(Math.Max(calculatedWidth, minWidth), maxWidth);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
