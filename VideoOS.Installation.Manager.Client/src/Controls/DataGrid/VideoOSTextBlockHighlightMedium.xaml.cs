/*
 * Shows Text in MainTextBlock, giving every case-insensitive occurrence of HighLightText the
 * HighLightTextBackground brush. A change to Text, HighLightText or the brush goes through a
 * static callback to UpdateContent, which rebuilds the content from scratch: plain text when there
 * is nothing to highlight, otherwise alternating plain and highlighted runs. TextWrapping,
 * LineHeight, LineStackingStrategy and TextTrimming only hold values with their defaults, and no
 * code in this class reads them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace VideoOS.Installation.Manager.Client.Controls.DataGrid
{
    /// <summary>
    /// VideoOSTextBlockHighlightMedium.xaml 的交互逻辑
    /// </summary>
    public partial class VideoOSTextBlockHighlightMedium : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(VideoOSTextBlockHighlightMedium),
                new PropertyMetadata(null, new PropertyChangedCallback(OnChangeText)));

        public static readonly DependencyProperty TextWrappingProperty =
            DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(VideoOSTextBlockHighlightMedium), new PropertyMetadata(TextWrapping.NoWrap));

        /// <summary>
        /// NaN is the WPF value for an automatic line height.
        /// </summary>
        public static readonly DependencyProperty LineHeightProperty =
            DependencyProperty.Register("LineHeight", typeof(double), typeof(VideoOSTextBlockHighlightMedium), new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty LineStackingStrategyProperty =
            DependencyProperty.Register("LineStackingStrategy", typeof(LineStackingStrategy), typeof(VideoOSTextBlockHighlightMedium), new PropertyMetadata(LineStackingStrategy.BlockLineHeight));

        public static readonly DependencyProperty TextTrimmingProperty =
            DependencyProperty.Register("TextTrimming", typeof(TextTrimming), typeof(VideoOSTextBlockHighlightMedium), new PropertyMetadata(TextTrimming.None));

        public static readonly DependencyProperty HighLightTextProperty =
            DependencyProperty.Register("HighLightText", typeof(string), typeof(VideoOSTextBlockHighlightMedium), new PropertyMetadata(null, new PropertyChangedCallback(OnChangeHighLightText)));

        /// <summary>
        /// Null by default, which keeps UpdateContent from rendering; assigning a brush re-runs it
        /// with the current HighLightText.
        /// </summary>
        public static readonly DependencyProperty HighLightTextBackgroundProperty =
            DependencyProperty.Register("HighLightTextBackground", typeof(Brush), typeof(VideoOSTextBlockHighlightMedium), new PropertyMetadata(null, new PropertyChangedCallback(OnChangeHighLightTextBackground)));

        public VideoOSTextBlockHighlightMedium()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }
        }

        public double LineHeight
        {
            get { return (double)GetValue(LineHeightProperty); }
            set { SetValue(LineHeightProperty, value); }
        }

        public LineStackingStrategy LineStackingStrategy
        {
            get { return (LineStackingStrategy)GetValue(LineStackingStrategyProperty); }
            set { SetValue(LineStackingStrategyProperty, value); }
        }

        public TextTrimming TextTrimming
        {
            get { return (TextTrimming)GetValue(TextTrimmingProperty); }
            set { SetValue(TextTrimmingProperty, value); }
        }

        public string HighLightText
        {
            get { return (string)GetValue(HighLightTextProperty); }
            set { SetValue(HighLightTextProperty, value); }
        }

        public Brush HighLightTextBackground
        {
            get { return (Brush)GetValue(HighLightTextBackgroundProperty); }
            set { SetValue(HighLightTextBackgroundProperty, value); }
        }

        private static void OnChangeHighLightText(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is VideoOSTextBlockHighlightMedium textBlock))
                return;
            textBlock.OnChangeHighLightText(e);
        }

        private void OnChangeHighLightText(DependencyPropertyChangedEventArgs e)
        {
            // Passes the new value from the event args; the property itself already holds the same
            // value when this runs.
            UpdateContent((string)e.NewValue);
        }

        private static void OnChangeHighLightTextBackground(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is VideoOSTextBlockHighlightMedium textBlock))
                return;
            textBlock.UpdateContent(textBlock.HighLightText);
        }
        
        private static void OnChangeText(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is VideoOSTextBlockHighlightMedium textBlock))
                return;
            textBlock.OnChangeText(e);
        }

        private void OnChangeText(DependencyPropertyChangedEventArgs e)
        {
            // Any changed value triggers a rebuild, so clearing Text to null clears the rendered
            // content.
            if (!Equals(e.NewValue, e.OldValue))
            {
                UpdateContent(HighLightText);
            }
        }

        /// <summary>
        /// Public so callers can force a rebuild. The argument is the search string, while Text and
        /// the brush are read from the control's properties.
        /// </summary>
        public void UpdateContent(string highLightText)
        {
            var text = Text;
            // An empty Text clears the content; otherwise nothing is rendered until a background
            // brush is set, so a null brush leaves the previous content as it was.
            if (string.IsNullOrEmpty(text))
            {
                MainTextBlock.Text = string.Empty;
                return;
            }
            if (HighLightTextBackground == null)
                return;

            if (string.IsNullOrEmpty(highLightText))
            {
                MainTextBlock.Text = text;
                return;
            }
            
            // Old runs are removed before the loop appends new ones; the no-match path later
            // replaces them with plain Text.
            MainTextBlock.Inlines.Clear();

            int begin = 0;

            int textLength = text.Length;
            int highLightTextLength = highLightText.Length;

            // n stays -1 until the first match, so it only records whether any run has been
            // highlighted.
            int n = -1;
            int index;
            // Example: Text "abcab" and HighLightText "AB". begin 0 finds index 0, adding an empty
            // run and a highlighted "ab", and begin becomes 2. The next search finds index 3,
            // adding "c" and a highlighted "ab", and begin becomes 5. The final zero-length search
            // fails, and since begin equals the length and n is 1, the loop breaks.
            while (begin <= textLength)
            {
                // Searches only the remaining textLength - begin characters, ignoring case under
                // the invariant culture.
                index = text.IndexOf(highLightText, begin, textLength - begin, StringComparison.InvariantCultureIgnoreCase);
                if (index == -1)
                {
                    // begin only moves past 0 after a match, so a failed search here leaves a
                    // trailing segment, which is added as a plain run.
                    if (begin > 0 && begin < textLength)
                    {
                        MainTextBlock.Inlines.Add(new Run(text.Substring(begin, textLength - begin)));
                        return;
                    }
                    // begin is now either 0 or the full length. After a match, the text ended on a
                    // highlight and nothing remains; with no match at all, the whole text is shown
                    // plainly.
                    if (n != -1)
                        break;
                    MainTextBlock.Text = text;
                    return;
                }

                n += 1;
                // The gap before a match is an empty run when the match starts the text or follows
                // another match directly.
                MainTextBlock.Inlines.Add(new Run(text.Substring(begin, index - begin)));
                MainTextBlock.Inlines.Add(new Run(text.Substring(index, highLightTextLength))
                {
                    Background = HighLightTextBackground
                });
                // Resuming after the match means occurrences never overlap: "aaa" with "aa"
                // highlights the first two characters and adds the last "a" as a plain tail.
                begin = index + highLightTextLength;
            }
        }
    }
}
