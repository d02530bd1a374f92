/*
 * Holds a small data grid row's text, highlight string and highlight brush as dependency
 * properties. The code-behind builds no content itself: the Text callback is empty, and the other
 * two properties have no callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoOS.Installation.Manager.Client.Controls.DataGrid
{
    /// <summary>
    /// VideoOSDataGridRowTextBlockSmall.xaml 的交互逻辑
    /// </summary>
    public partial class VideoOSDataGridRowTextBlockSmall : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(VideoOSDataGridRowTextBlockSmall),
                new PropertyMetadata(null, new PropertyChangedCallback(OnChangeText)));

        /// <summary>
        /// No default value and no change callback, so setting it triggers no work in this class.
        /// </summary>
        public static readonly DependencyProperty HighLightTextProperty =
            DependencyProperty.Register("HighLightText", typeof(string), typeof(VideoOSDataGridRowTextBlockSmall), new PropertyMetadata(null));

        /// <summary>
        /// Defaults to Brushes.Transparent, whereas the highlight text blocks default this property
        /// to null.
        /// </summary>
        public static readonly DependencyProperty HighLightTextBackgroundProperty =
            DependencyProperty.Register("HighLightTextBackground", typeof(Brush), typeof(VideoOSDataGridRowTextBlockSmall), new PropertyMetadata(Brushes.Transparent));

        public VideoOSDataGridRowTextBlockSmall()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Registered as the Text change callback but empty, so a new Text value runs no code here.
        /// </summary>
        private static void OnChangeText(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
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
    }
}
