/*
 * Turns a window's width and height into four paddings that change linearly as the window gets
 * wider, and packs them into one Thickness. Each value is interpolated between a pair of bounds by
 * how far the width has moved from the height toward a reference width, then clamped to that pair.
 * The bounds and the reference come from an optional comma-separated parameter, with defaults kept
 * for any pair it leaves out.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using VideoOS.Installation.Manager.MVVM;

namespace VideoOS.Installation.Manager.Client.MVVM.Converters
{
    public class ResponsiveThicknessConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Both bound values must be boxed doubles; anything else makes the cast throw.
            double windowWidth = (double)values[0];
            double windowHeight = (double)values[1];
  
            // In each pair the "max" value applies when the width equals the height and the "min"
            // value when the width reaches the reference width.
            double maxLeftRight = 24.0;
            double minLeftRight = 48.0;
            double maxTopBottom = 0.0;
            double minTopBottom = 0.0;
            double maxContentLeftRight = 24.0;
            double minContentLeftRight = 48.0;
            double maxLayoutLeftRight = 24.0;
            double minLayoutLeftRight = 48.0;
            double referenceWidth = System.Windows.SystemParameters.PrimaryScreenWidth;

            // Entries are read in pairs, plus an optional ninth entry for the reference width; an
            // odd entry without its partner is ignored, so five entries set only the first two
            // pairs.
            if (parameter is string paramString)
            {
                var parts = paramString.Split(',');
                if (parts.Length >= 2)
                {
                    // TryParse writes zero into the out variable when parsing fails, so a
                    // malformed entry becomes 0 rather than keeping the default. Parsing uses the invariant
                    // culture.
                    double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out maxLeftRight);
                    double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out minLeftRight);
                }
                if (parts.Length >= 4)
                {
                    double.TryParse(parts[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out maxTopBottom);
                    double.TryParse(parts[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out minTopBottom);
                }
                if (parts.Length >= 6)
                {
                    double.TryParse(parts[4], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out maxContentLeftRight);
                    double.TryParse(parts[5], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out minContentLeftRight);
                }
                if (parts.Length >= 8)
                {
                    double.TryParse(parts[6], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out maxLayoutLeftRight);
                    double.TryParse(parts[7], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out minLayoutLeftRight);
                }
                if (parts.Length >= 9)
                {
                    double.TryParse(parts[8], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out referenceWidth);
                }
            }

            // Use non-preferred fixed width (current window width) for padding calculation:
            // when user is dragging the splitter, padding must not depend on the preferred panel width,
            // so only that panel width updates and it can reach slider min/max. Never use preferred as denominator.
            windowWidth = Math.Max(windowWidth, windowHeight);
            // Raising the width to at least the height keeps the fraction from going negative; a
            // reference no wider than the window height makes the denominator zero or less, and
            // every value then falls back to its "max" bound.
            double denominator = referenceWidth - windowHeight;
            // Example with defaults: a 1600x900 window on a 1920 reference gives 700/1020, about
            // 0.69, so 24 + 0.69 * 24 is about 40.5.
            double leftRightValue = denominator <= 0 ? maxLeftRight :
                maxLeftRight + ((windowWidth - windowHeight) / denominator) * (minLeftRight - maxLeftRight);
            double topBottomValue = denominator <= 0 ? maxTopBottom :
                maxTopBottom + ((windowWidth - windowHeight) / denominator) * (minTopBottom - maxTopBottom);
            double contentLeftRight = denominator <= 0 ? maxContentLeftRight :
                maxContentLeftRight + ((windowWidth - windowHeight) / denominator) * (minContentLeftRight - maxContentLeftRight);
            double layoutLeftRight = denominator <= 0 ? maxLayoutLeftRight :
                maxLayoutLeftRight + ((windowWidth - windowHeight) / denominator) * (minLayoutLeftRight - maxLayoutLeftRight);
            // Clamp to each pair's min/max so layout doesn't jump when window width is at or past reference
            leftRightValue = Math.Min(Math.Max(leftRightValue, Math.Min(maxLeftRight, minLeftRight)), Math.Max(maxLeftRight, minLeftRight));
            // Taking the smaller and larger of each pair lets the clamp work whichever bound is
            // higher; with the default zeros, top and bottom always end at 0.
            topBottomValue = Math.Min(Math.Max(topBottomValue, Math.Min(maxTopBottom, minTopBottom)), Math.Max(maxTopBottom, minTopBottom));
            contentLeftRight = Math.Min(Math.Max(contentLeftRight, Math.Min(maxContentLeftRight, minContentLeftRight)), Math.Max(maxContentLeftRight, minContentLeftRight));
            layoutLeftRight = Math.Min(Math.Max(layoutLeftRight, Math.Min(maxLayoutLeftRight, minLayoutLeftRight)), Math.Max(maxLayoutLeftRight, minLayoutLeftRight));
            // The Right and Bottom slots carry the content and layout values, not mirrored left
            // and top ones.
            return new Thickness(leftRightValue, topBottomValue, contentLeftRight, layoutLeftRight);
        }

        /// <summary>
        /// Converting back is unsupported and throws, so only one-way bindings work.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
