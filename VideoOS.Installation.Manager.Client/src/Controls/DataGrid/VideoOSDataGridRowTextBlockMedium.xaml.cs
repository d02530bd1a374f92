/*
 * A row-cell text block for data grids. It exposes Text, a HighLightText string and a brush for
 * that highlight as dependency properties. The code-behind only registers these and loads the
 * component, so any display logic has to come from bindings to them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

namespace VideoOS.Installation.Manager.Client.Controls.DataGrid
{
    /// <summary>
    /// Interaction logic for VideoOSDataGridRowTextBlockMedium.xaml
    /// </summary>
    public partial class VideoOSDataGridRowTextBlockMedium : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(VideoOSDataGridRowTextBlockMedium),
                new PropertyMetadata(null, OnChangeText));
 
        /// <summary>
        /// WPF calls this after every change of Text. The body is empty, so a new value takes
        /// effect only through whatever binds to the property.
        /// </summary>
        private static void OnChangeText(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
 
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        
        /// <summary>
        /// There is no change callback and the default is null, so until a value is set the control
        /// holds no highlight string.
        /// </summary>
        public static readonly DependencyProperty HighLightTextProperty =
            DependencyProperty.Register(nameof(HighLightText), typeof(string), typeof(VideoOSDataGridRowTextBlockMedium),
                new PropertyMetadata(null));
 
        public string HighLightText
        {
            get { return (string)GetValue(HighLightTextProperty); }
            set { SetValue(HighLightTextProperty, value); }
        }
        
        /// <summary>
        /// The default is the shared Brushes.Transparent instance rather than null, so readers of
        /// this property get a usable Brush unless null is set explicitly.
        /// </summary>
        public static readonly DependencyProperty HighLightTextBackgroundProperty =
            DependencyProperty.Register(nameof(HighLightTextBackground), typeof(Brush), typeof(VideoOSDataGridRowTextBlockMedium),
                new PropertyMetadata(Brushes.Transparent));
 
        public Brush HighLightTextBackground
        {
            get { return (Brush)GetValue(HighLightTextBackgroundProperty); }
            set { SetValue(HighLightTextBackgroundProperty, value); }
        }

        public VideoOSDataGridRowTextBlockMedium()
        {
            InitializeComponent();
        }
    }
}
