/*
 * A tab control that has its own default style and ensures every container it generates is a
 * VideoOSVerticalSimpleTabItem.
 */
using System.Windows;
using System.Windows.Automation;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Controls
{
    public class VideoOSVerticalSimpleTabs : VideoOSTabBase
    {
        static VideoOSVerticalSimpleTabs()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(VideoOSVerticalSimpleTabs), new FrameworkPropertyMetadata(typeof(VideoOSVerticalSimpleTabs)));
        }
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that are already of this type are used as they are. Any other item, such as a
            // data object, is wrapped in a new VideoOSVerticalSimpleTabItem.
            return item is VideoOSVerticalSimpleTabItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new VideoOSVerticalSimpleTabItem();
        }
    }
}
