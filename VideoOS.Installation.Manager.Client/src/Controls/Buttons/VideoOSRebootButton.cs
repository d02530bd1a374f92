/*
 * Sets up a reboot button once its template is applied: the template part named ControlButton gets
 * the built-in information icon and the localized Restart tooltip.
 */
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Controls.Buttons
{
    internal class VideoOSRebootButton : VideoOSButtonBase
    {
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            VideoOSButtonTransparentSmall button = Template.FindName("ControlButton", this) as VideoOSButtonTransparentSmall;

            // If the template has no such part, or holds it as another type, the button is left
            // unconfigured.
            if (button is null)
            {
                return;
            }

            button.IconSource = new VideoOSIconBuiltInSource()
            {
                Icon = VideoOSIconBuiltInSource.Icons.Information,
                Appearance = VideoOSIconBuiltInSource.Appearances.Normal,
            };
            button.ToolTip = Properties.Resources.Restart;
        }
    }
}
