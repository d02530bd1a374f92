/*
 * Shows Text in MainTextBlock with every case-insensitive occurrence of HighLightText painted in
 * the HighLightTextBackground brush. Changing Text, HighLightText or the brush reaches
 * UpdateContent through a static callback, and it rebuilds the block entirely: plain text when
 * there is no search string or no match, otherwise a sequence of plain and highlighted runs. The
 * layout properties TextWrapping, LineHeight, LineStackingStrategy and TextTrimming only carry
 * defaulted values, and no code in this class uses them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace VideoOS.Installation.Manager.Client.Controls.DataGrid
{
    /// <summary>
    /// VideoOSTextBlockHighlightSmall.xaml 的交互逻辑
    /// </summary>
    public partial class VideoOSTextBlockHighlightSmall : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(VideoOSTextBlockHighlightSmall),
                new PropertyMetadata(null, new PropertyChangedCallback(OnChangeText)));

        public static readonly DependencyProperty TextWrappingProperty =
            DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(VideoOSTextBlockHighlightSmall), new PropertyMetadata(TextWrapping.NoWrap));

        /// <summary>
        /// NaN is the WPF value for an automatic line height.
        /// </summary>
        public static readonly DependencyProperty LineHeightProperty =
            DependencyProperty.Register("LineHeight", typeof(double), typeof(VideoOSTextBlockHighlightSmall), new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty LineStackingStrategyProperty =
            DependencyProperty.Register("LineStackingStrategy", typeof(LineStackingStrategy), typeof(VideoOSTextBlockHighlightSmall), new PropertyMetadata(LineStackingStrategy.BlockLineHeight));

        public static readonly DependencyProperty TextTrimmingProperty =
            DependencyProperty.Register("TextTrimming", typeof(TextTrimming), typeof(VideoOSTextBlockHighlightSmall), new PropertyMetadata(TextTrimming.None));

        public static readonly DependencyProperty HighLightTextProperty =
            DependencyProperty.Register("HighLightText", typeof(string), typeof(VideoOSTextBlockHighlightSmall), new PropertyMetadata(null, new PropertyChangedCallback(OnChangeHighLightText)));

        /// <summary>
        /// Starts as null, and UpdateContent renders nothing while it is null; setting a brush
        /// rebuilds with the current HighLightText.
        /// </summary>
        public static readonly DependencyProperty HighLightTextBackgroundProperty =
            DependencyProperty.Register("HighLightTextBackground", typeof(Brush), typeof(VideoOSTextBlockHighlightSmall), new PropertyMetadata(null, new PropertyChangedCallback(OnChangeHighLightTextBackground)));

        public VideoOSTextBlockHighlightSmall()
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
            if (!(d is VideoOSTextBlockHighlightSmall textBlock))
                return;
            textBlock.OnChangeHighLightText(e);
        }

        private void OnChangeHighLightText(DependencyPropertyChangedEventArgs e)
        {
            // Takes the new search string from the event args, which matches the value the
            // property already holds.
            UpdateContent((string)e.NewValue);
        }

        private static void OnChangeHighLightTextBackground(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is VideoOSTextBlockHighlightSmall textBlock))
                return;
            // Rebuilds with the current HighLightText so the highlighted runs are recreated with
            // the new brush.
            textBlock.UpdateContent(textBlock.HighLightText);
        }

        private static void OnChangeText(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is VideoOSTextBlockHighlightSmall textBlock))
                return;
            textBlock.OnChangeText(e);
        }

        private void OnChangeText(DependencyPropertyChangedEventArgs e)
        {
            // Any actual change of Text, including to null, rebuilds the content.
            if (!Equals(e.NewValue, e.OldValue))
            {
                UpdateContent(HighLightText);
            }
        }

        /// <summary>
        /// Public so a caller can request a rebuild. The argument is the search string, while Text
        /// and the brush come from the control's properties.
        /// </summary>
        public void UpdateContent(string highLightText)
        {
            var text = Text;
            // With no text the content is cleared; with no brush the method returns at once and the
            // content already shown is kept.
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

            // Clears earlier runs before new ones are appended; if nothing matches, setting Text
            // below replaces the block's content anyway.
            MainTextBlock.Inlines.Clear();

            int begin = 0;

            int textLength = text.Length;
            int highLightTextLength = highLightText.Length;

            // n is -1 until the first match and is used only as a did-anything-match flag.
            int n = -1;
            int index;
            // Example: Text "x1x" and HighLightText "X". Index 0 adds an empty run and a
            // highlighted "x", and begin becomes 1. Index 2 adds "1" and a highlighted "x", and
            // begin becomes 3. The zero-length search at 3 fails, and because begin equals the
            // length and n is 1, the loop exits.
            while (begin <= textLength)
            {
                index = text.IndexOf(highLightText, begin, textLength - begin, StringComparison.InvariantCultureIgnoreCase);
                if (index == -1)
                {
                    // begin exceeds 0 only after a match, so leftover text after the last match
                    // becomes a plain run.
                    if (begin > 0 && begin < textLength)
                    {
                        MainTextBlock.Inlines.Add(new Run(text.Substring(begin, textLength - begin)));
                        return;
                    }
                    // begin is either 0 or the full length here: a prior match means the text
                    // ended on a highlight, while no match means the text is shown unchanged.
                    if (n != -1)
                        break;
                    MainTextBlock.Text = text;
                    return;
                }

                n += 1;
                // The plain run before a match is empty when the match starts the text or directly
                // follows the previous match.
                MainTextBlock.Inlines.Add(new Run(text.Substring(begin, index - begin)));
                MainTextBlock.Inlines.Add(new Run(text.Substring(index, highLightTextLength))
                {
                    Background = HighLightTextBackground
                });
                // The next search starts after this match, so occurrences never overlap: "aaa"
                // with "aa" highlights the first two characters and leaves "a" as a plain tail.
                begin = index + highLightTextLength;
            }
        }
    }
}
