/*
 * Provides one segment of a segmented toggle bar as a user control whose text, command, selection
 * state and segment position are dependency properties. Changing SegmentType swaps ButtonStyle
 * among three named style resources, so the outer and inner segments can be styled differently.
 * The constructor applies the first style, and a preview mouse handler stops an already selected
 * segment from being toggled off by a click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace VideoOS.Installation.Manager.Client.Controls.Buttons
{
    /// <summary>
    /// VideoOSSegmentedButton.xaml 的交互逻辑
    /// </summary>
    public partial class VideoOSSegmentedButton : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(VideoOSSegmentedButton), new PropertyMetadata(""));

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(VideoOSSegmentedButton), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register("CommandParameter", typeof(object), typeof(VideoOSSegmentedButton), new PropertyMetadata(null));

        /// <summary>
        /// Default is both the initial value and the fallback position; each change runs
        /// OnSegmentTypeChanged, which restyles the control.
        /// </summary>
        public static readonly DependencyProperty SegmentTypeProperty =
            DependencyProperty.Register("SegmentType", typeof(SegmentType), typeof(VideoOSSegmentedButton), new PropertyMetadata(SegmentType.Default, OnSegmentTypeChanged));

        /// <summary>
        /// Holds the style chosen by UpdateButtonStyle, so a value set from outside is replaced on
        /// the next SegmentType change.
        /// </summary>
        public static readonly DependencyProperty ButtonStyleProperty =
            DependencyProperty.Register("ButtonStyle", typeof(Style), typeof(VideoOSSegmentedButton), new PropertyMetadata(null));

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(VideoOSSegmentedButton), new PropertyMetadata(false));

        public VideoOSSegmentedButton()
        {
            InitializeComponent();
            // The change callback runs only when SegmentType changes, so the style for the default
            // value is applied here. InitializeComponent must run first so the resources loaded
            // from the control's markup are available to FindResource.
            UpdateButtonStyle();
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public SegmentType SegmentType
        {
            get => (SegmentType)GetValue(SegmentTypeProperty);
            set => SetValue(SegmentTypeProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public Style ButtonStyle
        {
            get => (Style)GetValue(ButtonStyleProperty);
            set => SetValue(ButtonStyleProperty, value);
        }

        private static void OnSegmentTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not VideoOSSegmentedButton control)
                return;


            control.UpdateButtonStyle();
        }

        /// <summary>
        /// Left and Right get their own styles, and every other value, Default included, gets the
        /// default style. FindResource throws if a key cannot be found.
        /// </summary>
        private void UpdateButtonStyle()
        {
            switch (SegmentType)
            {
                case SegmentType.Left:
                    ButtonStyle = (Style)FindResource("LeftSegmentButtonStyle");
                    break;
                case SegmentType.Right:
                    ButtonStyle = (Style)FindResource("RightSegmentButtonStyle");
                    break;
                default:
                    ButtonStyle = (Style)FindResource("DefaultSegmentButtonStyle");
                    break;
            }
        }

        /// <summary>
        /// Marking the tunneling press handled when the ToggleButton is already checked stops the
        /// click, so clicking a selected segment does not unselect it.
        /// </summary>
        private void PART_Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // stop processing if is checked (selected)
            if (sender is ToggleButton tb && tb.IsChecked == true)
            {
                e.Handled = true;
            }
        }
    }
}

/// <summary>
/// Position of a segment within its bar, read by UpdateButtonStyle to pick a style.
/// </summary>
public enum SegmentType
{
    Left,
    Right,
    Default
}
