/*
 * Builds a palette of primary-colour tints from one hue, saturation and lightness string, and
 * writes it into the resource dictionaries of a WPF window and its application. The nested
 * HSLColor class parses the string and converts each tint to an RGB Color, and ApplyTheme then
 * publishes eleven Color values and eleven SolidColorBrush objects under fixed lightness keys.
 * ApplyTheme also remaps a long list of control-state brush keys onto those tints, some of them
 * with reduced alpha. Those reduced-alpha brushes come from GetBrushWithOpacity, which reuses
 * instances through a static cache that ApplyTheme empties once it has finished.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace VideoOS.Installation.Manager.Client.Controls
{
    public static class ApolloThemeHelper
    {
        /// <summary>
        /// Keyed by the ARGB hex text of the colour, so equal colour and alpha give back one shared
        /// brush instance until the cache is cleared at the end of ApplyTheme.
        /// </summary>
        private static Dictionary<string, SolidColorBrush> _brushCache = new Dictionary<string, SolidColorBrush>();

        /// <summary>
        /// Holds a colour as hue, saturation and lightness, each scaled to the range 0 to 1, and
        /// converts it to an opaque RGB Color with the standard HSL-to-RGB formulas.
        /// </summary>
        private class HSLColor
        {
            /// <summary>
            /// The defaults of 1 stay in place whenever the string constructor cannot parse its
            /// input, which leaves a fully saturated hue of 1, the same as hue 0.
            /// </summary>
            private double _h = 1;
            private double _s = 1;
            private double _l = 1;

            /// <summary>
            /// Stores the values exactly as given, so callers must already pass fractions from 0 to
            /// 1 rather than degrees or percentages.
            /// </summary>
            public HSLColor(double h, double s, double l)
            {
                _h = h;
                _s = s;
                _l = l;
            }

            /// <summary>
            /// Expects "h,s,l" with h in degrees and s and l in percent, and divides them into
            /// fractions; for example "210, 50, 40" gives 0.5833, 0.5 and 0.4. Spaces are removed
            /// before splitting. A null or empty string, a part count other than three, or any part
            /// that fails to parse leaves all three defaults untouched, because the assignments
            /// happen only after all three parses succeed.
            /// </summary>
            public HSLColor(string hslString)
            {
                if (!string.IsNullOrEmpty(hslString))
                {
                    var parts = hslString.Replace(" ", "").Split(',');
                    if (parts.Length == 3)
                    {
                        if (double.TryParse(parts[0], out double hue) && double.TryParse(parts[1], out double sat) && double.TryParse(parts[2], out double lightness))
                        {
                            _h = hue / 360;
                            _s = sat / 100;
                            _l = lightness / 100;
                        }
                    }
                }
            }

            /// <summary>
            /// Copies the three components so that an object initializer can change one of them
            /// without changing the source instance.
            /// </summary>
            public HSLColor(HSLColor hsl)
            {
                this._h = hsl.H;
                this._s = hsl.S;
                this._l = hsl.L;
            }

            /// <summary>
            /// Returns a new instance and leaves this one unchanged; the sum is clamped to the
            /// range 0 to 1, so a lightness of 0.9 with a difference of 0.2 gives 1.0, and 0.1 with
            /// -0.3 gives 0.
            /// </summary>
            public HSLColor UpdateLuminosity(double luminosityDiff)
            {
                var lightness = _l + luminosityDiff;
                if (lightness < 0)
                {
                    lightness = 0;
                }

                if (lightness > 1)
                {
                    lightness = 1;
                }
                return new HSLColor(this) { L = lightness };
            }


            /// <summary>
            /// These setters are what the object initializers in ApplyTheme use to override
            /// lightness on each copy.
            /// </summary>
            public double H { get => _h; set => _h = value; }
            public double S { get => _s; set => _s = value; }
            public double L { get => _l; set => _l = value; }


            /// <summary>
            /// Worked example for h 0.5833, s 0.5, l 0.4: temp2 is 0.6 and temp1 is 0.2. Red uses
            /// offset 0.9167, which falls in the last band and gives 0.2; green uses 0.5833, which
            /// gives 0.2 + 0.4 × 0.0833 × 6 = 0.4; blue uses 0.25, which gives 0.6. That yields RGB
            /// 51, 102, 153.
            /// </summary>
            public Color ToRGBColor()
            {
                double red = 0, green = 0, blue = 0;

                // A lightness of zero skips the conversion and returns black whatever the hue and
                // saturation.
                if (_l != 0)
                {
                    if (S == 0)
                    {
                        // Achromatic case (gray)
                        red = green = blue = _l;
                    }
                    else
                    {

                        // Calculate temporary values
                        double temporary2 = GetTemp2(this);
                        // temp1 and temp2 are placed symmetrically around the lightness, so their
                        // midpoint is always L; the bands in GetColorComponent move each channel
                        // between these two bounds.
                        double temporary1 = 2.0 * _l - temporary2;

                        // Calculate each color component
                        red = GetColorComponent(temporary1, temporary2, _h + 1.0 / 3.0);
                        // The three channels read the same curve at hue offsets of +1/3, 0 and
                        // -1/3 of a turn, so each one peaks a third of the hue circle away from
                        // the next.
                        green = GetColorComponent(temporary1, temporary2, _h);
                        blue = GetColorComponent(temporary1, temporary2, _h - 1.0 / 3.0);
                    }
                }

                // The byte casts truncate rather than round, so 0.86 × 255 = 219.3 becomes 219.
                // Every channel lies between temp1 and temp2, both of which stay within 0 to 1 for
                // inputs in range. Alpha is fixed at fully opaque; GetBrushWithOpacity applies
                // transparency separately.
                return new Color
                {
                    R = (byte)(255 * red),
                    G = (byte)(255 * green),
                    B = (byte)(255 * blue),
                    A = 255
                };
            }

            /// <summary>
            /// Evaluates a trapezoid over the hue circle: a linear rise from temp1 to temp2 over
            /// the first sixth, a plateau at temp2 up to one half, a linear fall back to temp1 by
            /// two thirds, and temp1 for the rest.
            /// </summary>
            private static double GetColorComponent(double temp1, double temp2, double temp3)
            {
                temp3 = MoveIntoRange(temp3);

                // Based on the value of temp3, select the matching formula to determine each color component
                if (temp3 < 1.0 / 6.0)
                {
                    return temp1 + (temp2 - temp1) * 6.0 * temp3;
                }
                else if (temp3 < 0.5)
                {
                    return temp2;
                }
                else if (temp3 < 2.0 / 3.0)
                {
                    return temp1 + ((temp2 - temp1) * (2.0 / 3.0 - temp3) * 6.0);
                }
                else
                {
                    return temp1;
                }
            }

            /// <summary>
            /// Wraps by one step only. For a hue from 0 to 1 the offsets lie between -1/3 and 4/3,
            /// so adding or subtracting 1 once brings them back into the range 0 to 1. A value of
            /// exactly 1 is left as is and then falls in the temp1 band, just as 0 does.
            /// </summary>
            private static double MoveIntoRange(double temp3)
            {
                if (temp3 < 0.0)
                {
                    temp3 += 1.0;
                }
                else if (temp3 > 1.0)
                {
                    temp3 -= 1.0;
                }
                return temp3;
            }

            /// <summary>
            /// Computes the upper bound of the channel range. Below half lightness it grows with L
            /// × (1 + S), for example 0.4 × 1.5 = 0.6; from half upward it is L + S − L·S, for
            /// example 0.85 + 0.5 − 0.425 = 0.925. With S = 1 it reaches 1 at L = 0.5, and the
            /// colour there is the pure hue.
            /// </summary>
            private static double GetTemp2(HSLColor hslColor)
            {
                double temp2;
                if (hslColor.L < 0.5)
                {
                    temp2 = hslColor.L * (1.0 + hslColor.S);
                }
                else
                {
                    temp2 = hslColor.L + hslColor.S - (hslColor.L * hslColor.S);
                }
                return temp2;
            }
        }

        // Create brush with opacity from an existing brush
        public static SolidColorBrush GetBrushWithOpacity(SolidColorBrush brush, double opacity)
        {
            // Only the RGB channels of the source brush are kept; its own alpha and its Opacity
            // property are replaced by the requested opacity.
            Color baseColor = brush.Color;
            // Opacity is scaled to a byte by truncation, so 0.35 gives alpha 89 and 0.1 gives
            // alpha 25.
            Color brushColor = Color.FromArgb((byte)(opacity * 255), baseColor.R, baseColor.G, baseColor.B);
            // Color.ToString produces the "#AARRGGBB" hex form, so the key differs for each
            // combination of colour and alpha, and asking twice for the same tint at 0.35 yields
            // the same brush object.
            string uniqueKey = brushColor.ToString();
            if (!_brushCache.TryGetValue(uniqueKey, out SolidColorBrush newBrush))
            {
                newBrush = new SolidColorBrush(brushColor);
                _brushCache[uniqueKey] =  newBrush;
            }

            return newBrush;
        }


        /// <summary>
        /// Create dynamic primary color tokens from HSL color space
        /// - https://en.wikipedia.org/wiki/HSL_and_HSV
        /// </summary>
        ///<param name="primaryColorHSLCode">HSL Color in the form h,s,l where h ∈ [0,360], s ∈ [0, 100], l ∈ [0, 100]</param>
        public static void ApplyTheme(Application application, Window window, string primaryColorHSLCode, string brandName)
        {

            // Do not change on calbevia branding
            if (brandName.Equals("Calbevia", StringComparison.OrdinalIgnoreCase))
            {
                // For this brand name, compared without regard to case, the method returns before
                // any resource is written, so whatever theme the dictionaries already hold stays
                // in effect.
                return;
            }
            
            // An unparseable string falls back to hue 1 and saturation 1, so the resulting scale
            // is pure red; at lightness 0.43, for instance, it becomes RGB 219, 0, 0.
            var hsl = new HSLColor(primaryColorHSLCode);
            if (hsl != null)
            {
                // Each step keeps the parsed hue and saturation but replaces the lightness with a
                // fixed value from 0.10 up to 0.97. The lightness in the input string therefore
                // affects nothing, and the number in each variable name is the percentage of
                // lightness.
                var hsl10 = new HSLColor(hsl){L = 0.1};
                var hsl13 = new HSLColor(hsl){L = 0.13};
                var hsl23 = new HSLColor(hsl){L = 0.23};
                var hsl28 = new HSLColor(hsl){L = 0.28};
                var hsl33 = new HSLColor(hsl){L = 0.33};
                var hsl43 = new HSLColor(hsl){L = 0.43};
                var hsl53 = new HSLColor(hsl){L = 0.53};
                var hsl63 = new HSLColor(hsl){L = 0.63};
                var hsl72 = new HSLColor(hsl){L = 0.72};
                var hsl85 = new HSLColor(hsl){L = 0.85};
                var hsl97 = new HSLColor(hsl){L = 0.97};

                // Every tint is converted once here for its brush and again below for its Color
                // resource; the conversion is deterministic, so both yield the same value.
                var brush10 = new SolidColorBrush(hsl10.ToRGBColor());
                var brush13 = new SolidColorBrush(hsl13.ToRGBColor());
                var brush23 = new SolidColorBrush(hsl23.ToRGBColor());
                var brush28 = new SolidColorBrush(hsl28.ToRGBColor());
                var brush33 = new SolidColorBrush(hsl33.ToRGBColor());
                var brush43 = new SolidColorBrush(hsl43.ToRGBColor());
                var brush53 = new SolidColorBrush(hsl53.ToRGBColor());
                var brush63 = new SolidColorBrush(hsl63.ToRGBColor());
                var brush72 = new SolidColorBrush(hsl72.ToRGBColor());
                var brush85 = new SolidColorBrush(hsl85.ToRGBColor());
                var brush97 = new SolidColorBrush(hsl97.ToRGBColor());

                // Each chained assignment stores the same value in the window dictionary and in
                // the application dictionary. WPF resource lookup checks the window before the
                // application for elements inside that window, and only references that are
                // resolved dynamically pick up a value that is replaced later.
                window.Resources["VideoOSColorP10"] = application.Resources["VideoOSColorP10"]  = hsl10.ToRGBColor();
                window.Resources["VideoOSColorP13"] = application.Resources["VideoOSColorP13"]  = hsl13.ToRGBColor();
                window.Resources["VideoOSColorP23"] = application.Resources["VideoOSColorP23"]  = hsl23.ToRGBColor();
                window.Resources["VideoOSColorP28"] = application.Resources["VideoOSColorP28"]  = hsl28.ToRGBColor();
                window.Resources["VideoOSColorP33"] = application.Resources["VideoOSColorP33"]  = hsl33.ToRGBColor();
                window.Resources["VideoOSColorP43"] = application.Resources["VideoOSColorP43"]  = hsl43.ToRGBColor();
                window.Resources["VideoOSColorP53"] = application.Resources["VideoOSColorP53"]  = hsl53.ToRGBColor();
                window.Resources["VideoOSColorP63"] = application.Resources["VideoOSColorP63"]  = hsl63.ToRGBColor();
                window.Resources["VideoOSColorP72"] = application.Resources["VideoOSColorP72"]  = hsl72.ToRGBColor();
                window.Resources["VideoOSColorP85"] = application.Resources["VideoOSColorP85"]  = hsl85.ToRGBColor();
                window.Resources["VideoOSColorP97"] = application.Resources["VideoOSColorP97"]  = hsl97.ToRGBColor();

                // Regenerate dynamic color tokens
                window.Resources["VideoOSBrushP10"] = application.Resources["VideoOSBrushP10"]  = brush10;
                // Within one call, each brush key receives the same brush instance in both
                // dictionaries.
                window.Resources["VideoOSBrushP13"] = application.Resources["VideoOSBrushP13"]  = brush13;
                window.Resources["VideoOSBrushP23"] = application.Resources["VideoOSBrushP23"]  = brush23;
                window.Resources["VideoOSBrushP28"] = application.Resources["VideoOSBrushP28"]  = brush28;
                window.Resources["VideoOSBrushP33"] = application.Resources["VideoOSBrushP33"]  = brush33;
                window.Resources["VideoOSBrushP43"] = application.Resources["VideoOSBrushP43"]  = brush43;
                window.Resources["VideoOSBrushP53"] = application.Resources["VideoOSBrushP53"]  = brush53;
                window.Resources["VideoOSBrushP63"] = application.Resources["VideoOSBrushP63"]  = brush63;
                window.Resources["VideoOSBrushP72"] = application.Resources["VideoOSBrushP72"]  = brush72;
                window.Resources["VideoOSBrushP85"] = application.Resources["VideoOSBrushP85"]  = brush85;
                window.Resources["VideoOSBrushP97"] = application.Resources["VideoOSBrushP97"]  = brush97;
                
                // ========== Missing VideoOS brushes on XPIM, some could not be trunslated directly to primary color. So need do some adjusts ==========
                // Note target V17 resource xaml file AppResourcesLight.xaml
                
                const string key = "VideoOSResourceKeysInternalVideoOSButtonPrimaryNondestructiveBackgroundIdleBrush";
                // The control-state keys below follow a recurring mapping: idle states mostly use
                // the 33 or 43 tints, hover uses 23 or 28, press uses 13, and light backgrounds
                // use 72, 85 or 97.
                window.Resources[key] = application.Resources[key]  = brush33;

                const string key1 = "VideoOSResourceKeysInternalVideoOSButtonPrimaryNondestructiveBackgroundDisabledBrush";
                // Disabled variants reuse the idle tint at alpha 89 out of 255 instead of using a
                // separate lightness step, so they appear as a faded version of the enabled colour
                // over whatever lies beneath.
                window.Resources[key1] = application.Resources[key1]  = GetBrushWithOpacity(brush33,0.35);

                const string key2 = "VideoOSResourceKeysInternalVideoOSButtonPrimaryNondestructiveBackgroundHoveredBrush";
                // Hovering darkens the primary button background by one step, from 0.33 to 0.23,
                // and pressing darkens it further to 0.13 on the next line.
                window.Resources[key2] = application.Resources[key2]  = brush23;

                const string key3 = "VideoOSResourceKeysInternalVideoOSButtonPrimaryNondestructiveBackgroundPressedBrush";
                window.Resources[key3] = application.Resources[key3]  = brush13;

                const string key4 = "VideoOSResourceKeysInternalVideoOSButtonSecondaryNondestructiveOutlineDisabledBrush";
                // This outline is based on the 43 tint and not on the 33 tint used by the idle
                // outline below, so its disabled form is lighter than a faded copy of the idle
                // colour.
                window.Resources[key4] = application.Resources[key4]  = GetBrushWithOpacity(brush43,0.35);

                const string key5 = "VideoOSResourceKeysInternalVideoOSButtonSecondaryNondestructiveOutlinePressedBrush";
                window.Resources[key5] = application.Resources[key5]  = brush33;

                const string key6 = "VideoOSResourceKeysInternalVideoOSPasswordBoxOutlineNormalHoveredBrush";
                // Hovered outlines of text entry controls use the lighter 53 tint, while their
                // focused outlines use 43.
                window.Resources[key6] = application.Resources[key6]  = brush53;

                const string key7 = "VideoOSResourceKeysInternalVideoOSPasswordBoxOutlineNormalIdleFocusedBrush";
                window.Resources[key7] = application.Resources[key7]  = brush43;

                const string key8 = "VideoOSResourceKeysInternalVideoOSButtonSecondaryNondestructiveOutlineHoveredBrush";
                window.Resources[key8] = application.Resources[key8]  = brush23;

                const string key9 = "VideoOSResourceKeysInternalVideoOSButtonSecondaryNondestructiveOutlineIdleBrush";
                window.Resources[key9] = application.Resources[key9]  = brush33;

                // For check boxes the idle selected background is 43, hover is 28 and press is 13,
                // so each interaction step darkens the colour.
                const string key10 = "VideoOSResourceKeysInternalVideoOSCheckBoxSelectedBackgroundPressedBrush";
                window.Resources[key10] = application.Resources[key10]  = brush13;

                const string key11 = "VideoOSResourceKeysInternalVideoOSCheckBoxSelectedBackgroundHoveredBrush";
                window.Resources[key11] = application.Resources[key11]  = brush28;

                const string key12 = "VideoOSResourceKeysInternalVideoOSCheckBoxSelectedBackgroundIdleBrush";
                window.Resources[key12] = application.Resources[key12]  = brush43;

                const string key13 = "VideoOSResourceKeysInternalVideoOSCheckBoxDeselectedOutlineHoveredBrush";
                window.Resources[key13] = application.Resources[key13]  = brush28;

                const string key14 = "VideoOSResourceKeysInternalVideoOSCheckBoxDeselectedOutlinePressedBrush";
                window.Resources[key14] = application.Resources[key14]  = brush13;

                const string key15 = "VideoOSResourceKeysInternalVideoOSCheckBoxDeselectedOutlineIdleBrush";
                window.Resources[key15] = application.Resources[key15]  = brush33;

                const string key16 = "VideoOSResourceKeysInternalVideoOSTextBoxOutlineNormalDisabledBrush";
                // Disabled and unfocused text box outlines both use the very light 85 tint, so
                // these two states look identical.
                window.Resources[key16] = application.Resources[key16]  = brush85;

                const string key17 = "VideoOSResourceKeysInternalVideoOSTextBoxOutlineNormalIdleUnfocusedBrush";
                window.Resources[key17] = application.Resources[key17]  = brush85;

                const string key18 = "VideoOSResourceKeysInternalVideoOSTextBoxOutlineNormalIdleFocusedBrush";
                window.Resources[key18] = application.Resources[key18]  = brush43;

                const string key19 = "VideoOSResourceKeysInternalVideoOSTextBoxOutlineNormalHoveredBrush";
                window.Resources[key19] = application.Resources[key19]  = brush53;

                // The toggle switch follows the same pattern of 43 for idle on, 28 for hover and
                // 13 for press, while its off-state dot and outline start at 33.
                const string key21 = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchBackgroundOnIdleBrush";
                window.Resources[key21] = application.Resources[key21]  = brush43;

                const string key22 = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchOutlineOffHoveredBrush";
                window.Resources[key22] = application.Resources[key22]  = brush28;

                const string key23 = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchBackgroundOnHoveredBrush";
                window.Resources[key23] = application.Resources[key23]  = brush28;

                const string key24 = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchDotOffHoveredBrush";
                window.Resources[key24] = application.Resources[key24]  = brush28;

                const string key25 = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchOutlineOffIdleBrush";
                window.Resources[key25] = application.Resources[key25]  = brush33;

                const string key26 = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchDotOffIdleBrush";
                window.Resources[key26] = application.Resources[key26]  = brush33;

                const string key27 = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchBackgroundOnPressedBrush";
                window.Resources[key27] = application.Resources[key27]  = brush13;

                const string key28 = "VideoOSResourceKeysInternalVideoOSToggleButtonSwitchDotOffPressedBrush";
                window.Resources[key28] = application.Resources[key28]  = brush13;

                // An idle drop-down border is the light 85 tint, hover darkens it to 53, and focus
                // darkens it further to 43, set a few lines below.
                const string key29 = "VideoOSResourceKeysInternalVideoOSDropDownBorderNormalIdleBrush";
                window.Resources[key29] = application.Resources[key29]  = brush85;

                const string key30 = "VideoOSResourceKeysInternalVideoOSDropDownBorderNormalHoveredBrush";
                window.Resources[key30] = application.Resources[key30]  = brush53;

                // Menu item, table and tab highlights use the palest tints, 97 and 85, so they act
                // as tinted backgrounds rather than accents; pressed states step down to 72.
                const string key31 = "VideoOSResourceKeysInternalVideoOSContextMenuItemBackgroundHoveredBrush";
                window.Resources[key31] = application.Resources[key31]  = brush97;

                const string key32 = "VideoOSResourceKeysInternalVideoOSContextMenuItemBackgroundPressedBrush";
                window.Resources[key32] = application.Resources[key32]  = brush97;

                const string key33 = "VideoOSResourceKeysInternalVideoOSDropDownBorderNormalFocusedBrush";
                window.Resources[key33] = application.Resources[key33]  = brush43;

                const string key34 = "VideoOSResourceKeysInternalVideoOSContextMenuItemBackgroundSelectedBrush";
                window.Resources[key34] = application.Resources[key34]  = brush85;

                const string key35 = "VideoOSResourceKeysInternalVideoOSTableHeaderBackgroundHoveredUnfocusedBrush";
                window.Resources[key35] = application.Resources[key35]  = brush97;

                const string key36 = "VideoOSResourceKeysInternalVideoOSTableHeaderBackgroundHoveredFocusedBrush";
                window.Resources[key36] = application.Resources[key36]  = brush97;

                const string key37 = "VideoOSResourceKeysInternalVideoOSTableHeaderBackgroundPressedBrush";
                window.Resources[key37] = application.Resources[key37]  = brush72;

                const string key38 = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundSelectedIdleFocusedBrush";
                window.Resources[key38] = application.Resources[key38]  = brush85;

                const string key39 = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundSelectedHoveredFocusedBrush";
                window.Resources[key39] = application.Resources[key39]  = brush85;

                const string key40 = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundSelectedHoveredUnfocusedBrush";
                window.Resources[key40] = application.Resources[key40]  = brush85;

                const string key41 = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundDeselectedHoveredFocusedBrush";
                window.Resources[key41] = application.Resources[key41]  = brush97;

                const string key42 = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundDeselectedHoveredUnfocusedBrush";
                window.Resources[key42] = application.Resources[key42]  = brush97;

                const string key43 = "VideoOSResourceKeysInternalVideoOSTableRowBackgroundSelectedIdleUnfocusedBrush";
                window.Resources[key43] = application.Resources[key43]  = brush97;

                // Selected tab backgrounds use 97 whether idle or hovered, while the selected
                // indicator uses 33 in both its idle and disabled states.
                const string key44 = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabBackgroundSelectedIdleBrush";
                window.Resources[key44] = application.Resources[key44]  = brush97;

                const string key45 = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabBackgroundSelectedHoveredBrush";
                window.Resources[key45] = application.Resources[key45]  = brush97;

                const string key46 = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabBackgroundDeselectedHoveredBrush";
                window.Resources[key46] = application.Resources[key46]  = brush85;

                const string key47 = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabBackgroundDeselectedPressedBrush";
                window.Resources[key47] = application.Resources[key47]  = brush72;

                const string key48 = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabSelectedIndicatorIdleBrush";
                window.Resources[key48] = application.Resources[key48]  = brush33;

                const string key49 = "VideoOSResourceKeysInternalVideoOSTabControlHeaderTabSelectedIndicatorDisabledBrush";
                window.Resources[key49] = application.Resources[key49]  = brush33;

                // Progress indicators draw their foreground in the 43 tint over a 10 percent alpha
                // track of the same hue.
                const string key50 = "VideoOSResourceKeysInternalVideoOSProgressBarForegroundBrush";
                window.Resources[key50] = application.Resources[key50]  = brush43;

                const string key51 = "VideoOSResourceKeysInternalVideoOSProgressBarBackgroundBrush";
                // Here and for the spinner below, the same colour at alpha 25 is requested, so
                // both keys receive the one cached brush instance.
                window.Resources[key51] = application.Resources[key51]  = GetBrushWithOpacity(brush43,0.1);

                const string key52 = "VideoOSResourceKeysInternalVideoOSProgressSpinnerForegroundBrush";
                window.Resources[key52] = application.Resources[key52]  = brush43;

                const string key53 = "VideoOSResourceKeysInternalVideoOSProgressSpinnerBackgroundBrush";
                window.Resources[key53] = application.Resources[key53]  = GetBrushWithOpacity(brush43,0.1);

                // Radio buttons repeat the check box sequence of 43, 28 and 13, and their disabled
                // variants use the same alpha-89 brush as the disabled secondary outline.
                const string key54 = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedOutlineIdleBrush";
                window.Resources[key54] = application.Resources[key54]  = brush43;

                const string key55 = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedOutlineDisabledBrush";
                window.Resources[key55] = application.Resources[key55]  = GetBrushWithOpacity(brush43,0.35);

                const string key56 = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedOutlineHoveredBrush";
                window.Resources[key56] = application.Resources[key56]  = brush28;

                const string key57 = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedOutlinePressedBrush";
                window.Resources[key57] = application.Resources[key57]  = brush13;

                const string key58 = "VideoOSResourceKeysInternalVideoOSRadioButtonDeselectedOutlineHoveredBrush";
                window.Resources[key58] = application.Resources[key58]  = brush28;

                const string key59 = "VideoOSResourceKeysInternalVideoOSRadioButtonDeselectedOutlinePressedBrush";
                window.Resources[key59] = application.Resources[key59]  = brush13;

                const string key60 = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedDotIdleBrush";
                window.Resources[key60] = application.Resources[key60]  = brush43;

                const string key61 = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedDotDisabledBrush";
                window.Resources[key61] = application.Resources[key61]  = GetBrushWithOpacity(brush43,0.35);

                const string key62 = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedDotHoveredBrush";
                window.Resources[key62] = application.Resources[key62]  = brush28;

                const string key63 = "VideoOSResourceKeysInternalVideoOSRadioButtonSelectedDotPressedBrush";
                window.Resources[key63] = application.Resources[key63]  = brush13;

                // For small interactive text, idle is 43, hover 23, press 13 and disabled 33, so
                // the disabled colour is darker than the idle one.
                const string key64 = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveSmallPrimaryForegroundHoveredBrush";
                window.Resources[key64] = application.Resources[key64]  = brush23;

                const string key65 = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveSmallPrimaryForegroundPressedBrush";
                window.Resources[key65] = application.Resources[key65]  = brush13;

                const string key66 = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveSmallPrimaryForegroundIdleBrush";
                window.Resources[key66] = application.Resources[key66]  = brush43;

                const string key67 = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveSmallPrimaryForegroundDisabledBrush";
                window.Resources[key67] = application.Resources[key67]  = brush33;

                const string key68 = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveMediumPrimaryForegroundHoveredBrush";
                window.Resources[key68] = application.Resources[key68]  = brush23;

                const string key69 = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveMediumPrimaryForegroundPressedBrush";
                window.Resources[key69] = application.Resources[key69]  = brush13;

                const string key70 = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveMediumPrimaryForegroundIdleBrush";
                // Medium interactive text is idle at 33, one step darker than small text, and its
                // disabled state uses the same 33 tint.
                window.Resources[key70] = application.Resources[key70]  = brush33;

                const string key71 = "VideoOSResourceKeysInternalVideoOSTextBlockInteractiveMediumPrimaryForegroundDisabledBrush";
                window.Resources[key71] = application.Resources[key71]  = brush33;

                // Clearing the cache releases its references to the brushes after they have been
                // stored in both dictionaries. The brushes already assigned stay in use, and the
                // next call to GetBrushWithOpacity creates new instances.
                _brushCache.Clear();
            }
        }
    }
}
