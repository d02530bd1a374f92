/*
 * A loading overlay control whose code-behind only registers its inputs: a cancel command, flags
 * for the overlay and its cancel button, and title and subtitle strings. None of these has a
 * change callback, so each value reaches the view only through bindings in the XAML part. Each one
 * starts as null or false until set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VideoOS.Installation.Manager.Client.Controls
{
    /// <summary>
    /// Interaction logic for VideoOSPageLoading.xaml
    /// </summary>
    public partial class VideoOSPageLoading : UserControl
    {
        /// <summary>
        /// The default is null, so no cancel command is available until one is set or bound.
        /// </summary>
        public static readonly DependencyProperty CommandCancelProperty =
            DependencyProperty.Register(nameof(CommandCancel), typeof(ICommand), typeof(VideoOSPageLoading),
                new UIPropertyMetadata(default(ICommand)));

        /// <summary>
        /// This is only a wrapper over GetValue and SetValue. Bindings and styles set the
        /// dependency property directly, so logic placed in this wrapper would be bypassed.
        /// </summary>
        public ICommand CommandCancel
        {
            get { return (ICommand)GetValue(CommandCancelProperty); }
            set { SetValue(CommandCancelProperty, value); }
        }
        
        // DependencyProperty that controls the visibility of the loading overlay
        public static readonly DependencyProperty IsPageOverlayVisibleProperty =
            DependencyProperty.Register(nameof(IsPageOverlayVisible), typeof(bool), typeof(VideoOSPageLoading),
                new UIPropertyMetadata(default(bool)));

        public bool IsPageOverlayVisible
        {
            get => (bool)GetValue(IsPageOverlayVisibleProperty);
            set => SetValue(IsPageOverlayVisibleProperty, value);
        }

        /// <summary>
        /// This flag is kept separate from IsPageOverlayVisible, so the two can be set
        /// independently.
        /// </summary>
        public static readonly DependencyProperty IsCancelButtonVisibleProperty =
            DependencyProperty.Register(nameof(IsCancelButtonVisible), typeof(bool), typeof(VideoOSPageLoading),
                new UIPropertyMetadata(default(bool)));

        public bool IsCancelButtonVisible
        {
            get => (bool)GetValue(IsCancelButtonVisibleProperty);
            set => SetValue(IsCancelButtonVisibleProperty, value);
        }
        
        /// <summary>
        /// The title and subtitle default to null rather than an empty string.
        /// </summary>
        public static readonly DependencyProperty PageLoadingTitleProperty =
            DependencyProperty.Register(nameof(PageLoadingTitle), typeof(string), typeof(VideoOSPageLoading),
                new UIPropertyMetadata(default(string)));

        public string PageLoadingTitle
        {
            get => (string)GetValue(PageLoadingTitleProperty);
            set => SetValue(PageLoadingTitleProperty, value);
        }

        public static readonly DependencyProperty PageLoadingSubtitleProperty =
            DependencyProperty.Register(nameof(PageLoadingSubtitle), typeof(string), typeof(VideoOSPageLoading),
                new UIPropertyMetadata(default(string)));

        public string PageLoadingSubtitle
        {
            get => (string)GetValue(PageLoadingSubtitleProperty);
            set => SetValue(PageLoadingSubtitleProperty, value);
        }

        public VideoOSPageLoading()
        {
            InitializeComponent();
        }
    }
}
