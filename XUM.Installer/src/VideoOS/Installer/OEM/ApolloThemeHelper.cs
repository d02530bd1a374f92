/*
 * Recolors WPF controls from one primary color given as an "h, s, l" string. ApplyTheme parses
 * that string into the nested HSL type, keeps its hue and saturation, and fixes lightness at
 * eleven levels from 0.10 to 0.97. Each shade becomes an opaque RGB Color and a SolidColorBrush,
 * stored under fixed keys in both the window's and the application's resource dictionaries: first
 * as raw colors and brushes, then as brushes for each control state (idle, hovered, pressed,
 * disabled and so on). Translucent variants come from GetBrushWithOpacity, whose static cache lets
 * equal ARGB results share one brush during a call and is emptied when ApplyTheme finishes.
 */
using System;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace VideoOS.Installer.OEM
{
    public static class ApolloThemeHelper
    {
        /// <summary>
        /// Holds a color as hue, saturation and lightness, each scaled to 0..1, so a shade can be
        /// made by copying a color and replacing only L; ToRGBColor turns it into an opaque WPF
        /// Color.
        /// </summary>
        private class HSLColor
        {
            //Private data members below are scaled between 0 and 1  
            private double _h = 1.0;
            /// <summary>
            /// Fields start at 1.0, and the string constructor leaves them there when parsing
            /// fails, so a bad input yields H = 1, S = 1, L = 1 rather than an exception.
            /// </summary>
            private double _s = 1.0;
            private double _l = 1.0;

            public HSLColor(double h, double s, double l)
            {
                _h = h;
                _s = s;
                _l = l;
            }

            /// <summary>
            /// Expects three comma-separated numbers: hue in degrees (0..360) and saturation and
            /// lightness in percent. Spaces are removed first, so "210, 100, 50" and "210,100,50"
            /// both give H ≈ 0.583, S = 1.0, L = 0.5. A null or empty string, a count other than
            /// three, or any part that double.TryParse rejects leaves all three fields at their 1.0
            /// defaults.
            /// </summary>
            public HSLColor(string hslString)
            {
                if (!string.IsNullOrEmpty(hslString))
                {
                    string[] hslList = hslString.Replace(" ", "").Split(',');
                    // The out variables are locals that shadow the fields, so the fields change
                    // only through the property setters below, and only when all three parts
                    // parse.
                    if (hslList.Length == 3 && double.TryParse(hslList[0], out double _h) && double.TryParse(hslList[1], out double _s) && double.TryParse(hslList[2], out double _l))
                    {
                        // Dividing by 360 and 100 maps degrees and percent into the 0..1 range
                        // that ToRGBColor and GetTemp2 assume; no clamping is done, so an input
                        // such as "400,150,50" produces values above 1.
                        H = _h / 360;
                        S = _s / 100;
                        L = _l / 100;
                    }
                }
            }

            /// <summary>
            /// Copies all three components, so a derived shade can change its own L without
            /// affecting the source; ApplyTheme relies on this for each of its eleven shades.
            /// </summary>
            public HSLColor(HSLColor hsl)
            {
                _h = hsl.H;
                _s = hsl.S;
                _l = hsl.L;
            }

            // Creates a new instance of this class with the luminosity shifted by the given difference.
            public HSLColor UpdateLuminosity(double luminosityDiff)
            {
                double luminosity = _l + luminosityDiff;
                // Clamping keeps L within 0..1, e.g. L = 0.9 with a diff of +0.3 gives 1.0, and L
                // = 0.1 with −0.3 gives 0.
                if (luminosity < 0) { luminosity = 0; }
                if (luminosity > 1) { luminosity = 1; }
                // The object initializer runs after the copy constructor, so only L differs from
                // this instance.
                return new HSLColor(this) { L = luminosity };
            }

            //Public Setter properties
            public double H
            {
                get { return _h; }
                set { _h = value; }
            }

            public double S
            {
                get { return _s; }
                set { _s = value; }
            }

            public double L
            {
                get { return _l; }
                set { _l = value; }
            }

            // Get an RGB color based on the current data values of the HSLColor class object.
            public Color ToRGBColor()
            {
                // Channels start at 0, so L == 0 falls through to opaque black whatever the hue
                // and saturation.
                double r = 0, g = 0, b = 0;
                if (_l != 0)
                {
                    // Zero saturation is a gray: every channel equals the lightness, e.g. L = 0.5
                    // gives (127, 127, 127) after the byte cast below.
                    if (_s == 0) { g = b = r = _l; }
                    else
                    {  
                        // temp2 is the strongest channel value and temp1 the weakest, with temp1 +
                        // temp2 = 2L so their midpoint is the lightness.
                        double temp2 = GetTemp2(this);  
                        double temp1 = 2.0 * _l - temp2;
                        // Red, green and blue sample the same piecewise curve at hues offset by
                        // +1/3, 0 and −1/3. Worked case H = 0, S = 1, L = 0.33: temp2 = 0.66 and
                        // temp1 = 0. Red samples at 1/3 and lands on the plateau, 0.66. Green
                        // samples at 0 and gets 0. Blue samples at −1/3, which wraps to 2/3 and
                        // returns temp1 = 0. The result is (168, 0, 0).
                        r = GetColorComponent(temp1, temp2, _h + 1.0 / 3.0); 
                        g = GetColorComponent(temp1, temp2, _h);
                        b = GetColorComponent(temp1, temp2, _h - 1.0 / 3.0);
                    }
                }
                // Multiplying by 255 and casting to byte truncates rather than rounds, so 0.66
                // becomes 168, not 168.3 rounded; alpha is always fully opaque.
                return new Color { R = (byte)(255 * r), G = (byte)(255 * g), B = (byte)(255 * b), A = 255 };
            }

            /// <summary>
            /// Piecewise curve over one hue turn: below 1/6 it rises linearly from temp1 to temp2,
            /// up to 1/2 it stays at temp2, up to 2/3 it falls back to temp1, and after that it
            /// stays at temp1.
            /// </summary>
            private static double GetColorComponent(double temp1, double temp2, double temp3)
            {
                // The ±1/3 offsets in ToRGBColor can push the hue just outside 0..1, so it is
                // wrapped before the thresholds are tested.
                temp3 = MoveIntoRange(temp3);  
                if (temp3 < (1.0 / 6.0)) { return temp1 + (temp2 - temp1) * 6.0 * temp3; }
                if (temp3 < 0.5) { return temp2; }
                if (temp3 < (2.0 / 3.0)) { return temp1 + ((temp2 - temp1) * ((2.0 / 3.0) - temp3) * 6.0); }
                return temp1;
            }

            /// <summary>
            /// Shifts by exactly one turn, once. That is enough for any H in 0..1 plus or minus
            /// 1/3: for example 4/3 becomes 1/3 and −1/3 becomes 2/3. Exactly 0 and 1 are left as
            /// they are.
            /// </summary>
            private static double MoveIntoRange(double temp3)
            {
                if (temp3 < 0.0) { temp3++; }
                else if (temp3 > 1.0) { temp3--; }
                return temp3;
            }

            /// <summary>
            /// Dark colors (L &lt; 0.5) scale the peak with saturation; lighter ones move it toward
            /// 1. For L = 0.33, S = 1 this gives 0.66, and for L = 0.72, S = 1 it gives 1.0, so the
            /// lightest shades reach full intensity in their main channel.
            /// </summary>
            private static double GetTemp2(HSLColor hslColor)
            {
                double temp2;
                if (hslColor.L < 0.5) { temp2 = hslColor.L * (1.0 + hslColor.S); }
                else { temp2 = hslColor.L + hslColor.S - (hslColor.L * hslColor.S); }
                return temp2;
            }
        }

        /// <summary>
        /// Keyed by Color.ToString(), the full ARGB hex, so the same color and opacity map to one
        /// shared brush instance until ApplyTheme clears the dictionary.
        /// </summary>
        private static Dictionary<string, SolidColorBrush> _brushCache = new Dictionary<string, SolidColorBrush>();
        /// <summary>
        /// Returns a brush with the same RGB as the given brush but alpha set from opacity, which
        /// is expected to lie in 0..1. The source brush's own alpha is discarded. Repeated requests
        /// for the same result share one instance, so ApplyTheme's two 0.1-opacity calls on
        /// brushP43 return the same brush.
        /// </summary>
        public static SolidColorBrush GetBrushWithOpacity(SolidColorBrush brush, double opacity)
        {
            Color existingColor = brush.Color;
            // The byte cast truncates: 0.35 × 255 = 89.25 becomes alpha 89, and 0.1 × 255 = 25.5
            // becomes 25.
            Color newColor = Color.FromArgb((byte)(opacity * 255), existingColor.R, existingColor.G, existingColor.B);
            if (!_brushCache.TryGetValue(newColor.ToString(), out SolidColorBrush newBrush))
            {
                newBrush = new SolidColorBrush(newColor);
                _brushCache[newColor.ToString()] = newBrush;
            }
            return newBrush;
        }

        /// <summary>
        /// Writes every themed key into both dictionaries. brandName must not be null, since Equals
        /// is called on it. The primary color comes from HSLColor's string constructor, so an
        /// unparseable code still produces a full palette from the default hue 1 and saturation 1.
        /// </summary>
        public static void ApplyTheme(Application application, Window window, string primaryColorHSLCode, string brandName)
        {
            // For this brand name, compared case-insensitively, the method returns before touching
            // any resources, so the colors already defined for the window and application stay in
            // effect.
            if (brandName.Equals("Brightfield", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            HSLColor primaryColor = new (primaryColorHSLCode);
            if (primaryColor != null)
            {
                // Each shade keeps the primary's hue and saturation and replaces its lightness
                // with a fixed value; the suffix is that lightness in percent. The primary's own
                // lightness is therefore ignored.
                var p10 = new HSLColor(primaryColor) { L = 0.10 };
                var p13 = new HSLColor(primaryColor) { L = 0.13 };
                var p23 = new HSLColor(primaryColor) { L = 0.23 };
                var p28 = new HSLColor(primaryColor) { L = 0.28 };
                var p33 = new HSLColor(primaryColor) { L = 0.33 };
                var p43 = new HSLColor(primaryColor) { L = 0.43 };
                var p53 = new HSLColor(primaryColor) { L = 0.53 };
                var p63 = new HSLColor(primaryColor) { L = 0.63 };
                var p72 = new HSLColor(primaryColor) { L = 0.72 };
                var p85 = new HSLColor(primaryColor) { L = 0.85 };
                var p97 = new HSLColor(primaryColor) { L = 0.97 };

                // Each brush is created once and the same instance is stored under many keys
                // below, so changing one of these brushes in place would recolor every control
                // state that uses it.
                SolidColorBrush brushP10 = new (p10.ToRGBColor());
                SolidColorBrush brushP13 = new (p13.ToRGBColor());
                SolidColorBrush brushP23 = new (p23.ToRGBColor());
                SolidColorBrush brushP28 = new (p28.ToRGBColor());
                SolidColorBrush brushP33 = new (p33.ToRGBColor());
                SolidColorBrush brushP43 = new (p43.ToRGBColor());
                SolidColorBrush brushP53 = new (p53.ToRGBColor());
                SolidColorBrush brushP63 = new (p63.ToRGBColor());
                SolidColorBrush brushP72 = new (p72.ToRGBColor());
                SolidColorBrush brushP85 = new (p85.ToRGBColor());
                SolidColorBrush brushP97 = new (p97.ToRGBColor());

                // In the chained assignment the application dictionary is set first and the same
                // value goes into the window's. Writing both means a key the window already
                // defines cannot hide the new application-level value. ToRGBColor is called again
                // here, giving the same Color as the brushes hold.
                window.Resources["VideoOSColorP10"] = application.Resources["VideoOSColorP10"] = p10.ToRGBColor();
                window.Resources["VideoOSColorP13"] = application.Resources["VideoOSColorP13"] = p13.ToRGBColor();
                window.Resources["VideoOSColorP23"] = application.Resources["VideoOSColorP23"] = p23.ToRGBColor();
                window.Resources["VideoOSColorP28"] = application.Resources["VideoOSColorP28"] = p28.ToRGBColor();
                window.Resources["VideoOSColorP33"] = application.Resources["VideoOSColorP33"] = p33.ToRGBColor();
                window.Resources["VideoOSColorP43"] = application.Resources["VideoOSColorP43"] = p43.ToRGBColor();
                window.Resources["VideoOSColorP53"] = application.Resources["VideoOSColorP53"] = p53.ToRGBColor();
                window.Resources["VideoOSColorP63"] = application.Resources["VideoOSColorP63"] = p63.ToRGBColor();
                window.Resources["VideoOSColorP72"] = application.Resources["VideoOSColorP72"] = p72.ToRGBColor();
                window.Resources["VideoOSColorP85"] = application.Resources["VideoOSColorP85"] = p85.ToRGBColor();
                window.Resources["VideoOSColorP97"] = application.Resources["VideoOSColorP97"] = p97.ToRGBColor();

                // Raw shade brushes under their own keys, for styles that reference a lightness
                // step directly rather than a control-state key.
                window.Resources["VideoOSBrushP10"] = application.Resources["VideoOSBrushP10"] = brushP10;
                window.Resources["VideoOSBrushP13"] = application.Resources["VideoOSBrushP13"] = brushP13;
                window.Resources["VideoOSBrushP23"] = application.Resources["VideoOSBrushP23"] = brushP23;
                window.Resources["VideoOSBrushP28"] = application.Resources["VideoOSBrushP28"] = brushP28;
                window.Resources["VideoOSBrushP33"] = application.Resources["VideoOSBrushP33"] = brushP33;
                window.Resources["VideoOSBrushP43"] = application.Resources["VideoOSBrushP43"] = brushP43;
                window.Resources["VideoOSBrushP53"] = application.Resources["VideoOSBrushP53"] = brushP53;
                window.Resources["VideoOSBrushP63"] = application.Resources["VideoOSBrushP63"] = brushP63;
                window.Resources["VideoOSBrushP72"] = application.Resources["VideoOSBrushP72"] = brushP72;
                window.Resources["VideoOSBrushP85"] = application.Resources["VideoOSBrushP85"] = brushP85;
                window.Resources["VideoOSBrushP97"] = application.Resources["VideoOSBrushP97"] = brushP97;


                // From here on, control-state keys reuse the shade brushes in a consistent
                // pattern: darker shades for pressed (P13) and hovered (P23/P28), mid shades for
                // idle and focused (P33/P43/P53), and the lightest (P72/P85/P97) for backgrounds.
                string color = "VideoOSResourceKeysInternalVideoOSButtonPrimaryNondestructiveBackgroundIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP33;
                color = "VideoOSResourceKeysInternalVideoOSButtonPrimaryNondestructiveBackgroundDisabledBrush";
                // Disabled states use the matching idle brush at 35% opacity instead of a new
                // shade; through the cache the result is shared with any other key given the same
                // brush and opacity.
                window.Resources[color] = application.Resources[color] = GetBrushWithOpacity(brushP33, 0.35);
                color = "VideoOSResourceKeysInternalVideoOSButtonPrimaryNondestructiveBackgroundHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP23;
                color = "VideoOSResourceKeysInternalVideoOSButtonPrimaryNondestructiveBackgroundPressedBrush";
                window.Resources[color] = application.Resources[color] = brushP13;

                // The secondary button outline follows the primary button's shades, with its
                // disabled state again derived from P43 at 35% opacity.
                color = "VideoOSResourceKeysInternalVideoOSButtonSecondaryNondestructiveOutlineDisabledBrush";
                window.Resources[color] = application.Resources[color] = GetBrushWithOpacity(brushP43, 0.35);
                color = "VideoOSResourceKeysInternalVideoOSButtonSecondaryNondestructiveOutlinePressedBrush";
                window.Resources[color] = application.Resources[color] = brushP33;
                color = "VideoOSResourceKeysInternalVideoOSPasswordBoxOutlineNormalHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP53;
                color = "VideoOSResourceKeysInternalVideoOSPasswordBoxOutlineNormalIdleFocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP43;
                color = "VideoOSResourceKeysInternalVideoOSButtonSecondaryNondestructiveOutlineHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP23;
                color = "VideoOSResourceKeysInternalVideoOSButtonSecondaryNondestructiveOutlineIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP33;

                // Check box states reuse the same darker shades for pressed, hovered and idle.
                color = "VideoOSResourceKeysInternalVideoOSCheckBoxSelectedBackgroundPressedBrush";
                window.Resources[color] = application.Resources[color] = brushP13;
                color = "VideoOSResourceKeysInternalVideoOSCheckBoxSelectedBackgroundHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP28;
                color = "VideoOSResourceKeysInternalVideoOSCheckBoxSelectedBackgroundIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP43;
                color = "VideoOSResourceKeysInternalVideoOSCheckBoxDeselectedOutlineHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP28;
                color = "VideoOSResourceKeysInternalVideoOSCheckBoxDeselectedOutlinePressedBrush";
                window.Resources[color] = application.Resources[color] = brushP13;
                color = "VideoOSResourceKeysInternalVideoOSCheckBoxDeselectedOutlineIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP33;

                // Text box outlines are light (P85) when idle or disabled and darker when focused
                // or hovered.
                color = "VideoOSResourceKeysInternalVideoOSTextBoxOutlineNormalDisabledBrush";
                window.Resources[color] = application.Resources[color] = brushP85;
                color = "VideoOSResourceKeysInternalVideoOSTextBoxOutlineNormalIdleUnfocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP85;
                color = "VideoOSResourceKeysInternalVideoOSTextBoxOutlineNormalIdleFocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP43;
                color = "VideoOSResourceKeysInternalVideoOSTextBoxOutlineNormalHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP53;

                color = "VideoOSResourceKeysInternalVideoOSTextBlockBodyMediumHighEmphasisForegroundIdleBrush";

                // The toggle switch's on background, off outline and off dot share P28 when
                // hovered, P33/P43 when idle and P13 when pressed.
                color = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchBackgroundOnIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP43;
                color = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchOutlineOffHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP28;
                color = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchBackgroundOnHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP28;
                color = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchDotOffHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP28;
                color = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchOutlineOffIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP33;
                color = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchDotOffIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP33;
                color = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchBackgroundOnPressedBrush";
                window.Resources[color] = application.Resources[color] = brushP13;
                color = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchDotOffPressedBrush";
                window.Resources[color] = application.Resources[color] = brushP13;

                // Drop-down borders follow the text box scheme: P85 idle, P53 hovered, and P43
                // when focused, set further below.
                color = "VideoOSResourceKeysInternalVideoOSDropDownBorderNormalIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP85;
                color = "VideoOSResourceKeysInternalVideoOSDropDownBorderNormalHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP53;

                // Menu, table and tab backgrounds use the light end of the palette: P97 for hover
                // and selection highlights, P85 for stronger selection, and P72 for pressed header
                // and tab states.
                color = "VideoOSResourceKeysInternalVideoOSContextMenuItemBackgroundHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP97;
                color = "VideoOSResourceKeysInternalVideoOSContextMenuItemBackgroundPressedBrush";
                window.Resources[color] = application.Resources[color] = brushP97;
                color = "VideoOSResourceKeysInternalVideoOSDropDownBorderNormalFocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP43;
                color = "VideoOSResourceKeysInternalVideoOSContextMenuItemBackgroundSelectedBrush";
                window.Resources[color] = application.Resources[color] = brushP85;
                color = "VideoOSResourceKeysInternalVideoOSTableHeaderBackgroundHoveredUnfocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP97;
                color = "VideoOSResourceKeysInternalVideoOSTableHeaderBackgroundHoveredFocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP97;
                color = "VideoOSResourceKeysInternalVideoOSTableHeaderBackgroundPressedBrush";
                window.Resources[color] = application.Resources[color] = brushP72;
                color = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundSelectedIdleFocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP85;
                color = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundSelectedHoveredFocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP85;
                color = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundSelectedHoveredUnfocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP85;
                color = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundDeselectedHoveredFocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP97;
                color = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundDeselectedHoveredUnfocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP97;
                color = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundSelectedIdleUnfocusedBrush";
                window.Resources[color] = application.Resources[color] = brushP97;
                color = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabBackgroundSelectedIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP97;
                color = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabBackgroundSelectedHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP97;
                color = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabBackgroundDeselectedHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP85;
                color = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabBackgroundDeselectedPressedBrush";
                window.Resources[color] = application.Resources[color] = brushP72;
                color = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabSelectedIndicatorIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP33;
                color = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabSelectedIndicatorDisabledBrush";
                window.Resources[color] = application.Resources[color] = brushP33;

                // Progress bars and spinners share P43 as the foreground and a 10%-opacity copy of
                // it as the track, which the cache turns into a single brush instance for both
                // background keys.
                color = "VideoOSResourceKeysInternalVideoOSProgressBarForegroundBrush";
                window.Resources[color] = application.Resources[color] = brushP43;
                color = "VideoOSResourceKeysInternalVideoOSProgressBarBackgroundBrush";
                // 0.1 × 255 truncates to an alpha of 25, so the track is a faint tint of the
                // foreground color.
                window.Resources[color] = application.Resources[color] = GetBrushWithOpacity(brushP43, 0.1);
                color = "VideoOSResourceKeysInternalVideoOSProgressSpinnerForegroundBrush";
                window.Resources[color] = application.Resources[color] = brushP43;
                color = "VideoOSResourceKeysInternalVideoOSProgressSpinnerBackgroundBrush";
                window.Resources[color] = application.Resources[color] = GetBrushWithOpacity(brushP43, 0.1);
                color = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedOutlineIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP43;
                color = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedOutlineDisabledBrush";
                window.Resources[color] = application.Resources[color] = GetBrushWithOpacity(brushP43, 0.35);
                color = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedOutlineHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP28;
                color = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedOutlinePressedBrush";
                window.Resources[color] = application.Resources[color] = brushP13;
                color = "VideoOSResourceKeysInternalVideoOSRadioButtonDeselectedOutlineHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP28;
                color = "VideoOSResourceKeysInternalVideoOSRadioButtonDeselectedOutlinePressedBrush";
                window.Resources[color] = application.Resources[color] = brushP13;
                color = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedDotIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP43;
                color = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedDotDisabledBrush";
                window.Resources[color] = application.Resources[color] = GetBrushWithOpacity(brushP43, 0.35);
                color = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedDotHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP28;
                color = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedDotPressedBrush";
                window.Resources[color] = application.Resources[color] = brushP13;

                // Interactive text darkens from idle through hovered to pressed. The medium size's
                // idle state uses P33 rather than the small size's P43, and disabled text keeps
                // P33 at full opacity.
                color = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveSmallPrimaryForegroundHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP23;
                color = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveSmallPrimaryForegroundPressedBrush";
                window.Resources[color] = application.Resources[color] = brushP13;
                color = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveSmallPrimaryForegroundIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP43;
                color = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveSmallPrimaryForegroundDisabledBrush";
                window.Resources[color] = application.Resources[color] = brushP33;
                color = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveMediumPrimaryForegroundHoveredBrush";
                window.Resources[color] = application.Resources[color] = brushP23;
                color = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveMediumPrimaryForegroundPressedBrush";
                window.Resources[color] = application.Resources[color] = brushP13;
                color = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveMediumPrimaryForegroundIdleBrush";
                window.Resources[color] = application.Resources[color] = brushP33;
                color = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveMediumPrimaryForegroundDisabledBrush";
                window.Resources[color] = application.Resources[color] = brushP33;

                // Brushes stay referenced by the resource dictionaries; emptying the cache only
                // ends sharing between calls, so a later ApplyTheme builds new opacity brushes
                // instead of reusing these instances.
                _brushCache.Clear();
            }
        }
    }
}
