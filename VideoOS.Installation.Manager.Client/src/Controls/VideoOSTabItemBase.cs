/*
 * A TabItem subclass that adds nothing and serves as a base for VideoOSVerticalSimpleTabItem.
 */
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Installation.Manager.Client.Controls
{
    public class VideoOSTabItemBase : TabItem
    {
        public VideoOSTabItemBase()
        {
        }
    }
}
