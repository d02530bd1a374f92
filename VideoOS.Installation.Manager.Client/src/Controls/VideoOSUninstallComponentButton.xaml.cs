/*
 * An uninstall row button. After the base class's command wiring, it shows the same built-in
 * Delete icon as the delete button but uses the UninstallComponent tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Controls
{
    public class VideoOSUninstallComponentButton : VideoOSButtonBase
    {
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template part must be a VideoOSButtonTransparentSmall; otherwise the icon and
            // tooltip stay unchanged.
            if (Template.FindName("ControlButton", this) is not VideoOSButtonTransparentSmall buttonToModify)
                return;

            buttonToModify.IconSource = new VideoOSIconBuiltInSource()
            {
                Icon = VideoOSIconBuiltInSource.Icons.Delete,
                Appearance = VideoOSIconBuiltInSource.Appearances.Default
            };
            buttonToModify.ToolTip = Properties.Resources.UninstallComponent;
        }
    }
}
