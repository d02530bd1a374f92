/*
 * A tab item for the vertical tabs. It adds an IconSource dependency property and looks up its
 * default style by its own type.
 */
using System.Windows;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Controls
{
    public class VideoOSVerticalSimpleTabItem : VideoOSTabItemBase
    {
        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register("IconSource", typeof(VideoOSIconSourceBase), typeof(VideoOSVerticalSimpleTabItem), 
                new PropertyMetadata(default));

        static VideoOSVerticalSimpleTabItem()
        {
            // Without this override the item would inherit the TabItem style key. With it, a theme
            // style keyed by this type is used instead.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(VideoOSVerticalSimpleTabItem), new FrameworkPropertyMetadata(typeof(VideoOSVerticalSimpleTabItem)));
        }

        public VideoOSIconSourceBase IconSource
        {
            get => (VideoOSIconSourceBase)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }
    }
}
