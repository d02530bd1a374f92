/*
 * A delete-style row button. After the base class wires the command and the row parameter into the
 * ControlButton template part, this override gives that part the built-in Delete icon and the
 * RemoveFromLocal tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Controls
{
    internal class VideoOSDeleteButton : VideoOSButtonBase
    {
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the part is a plain Button, the icon and tooltip stay as the template set them.
            if (Template.FindName("ControlButton", this) is not VideoOSButtonTransparentSmall buttonToModify)
                return;

            buttonToModify.IconSource = new VideoOSIconBuiltInSource()
            {
                Icon = VideoOSIconBuiltInSource.Icons.Delete,
                Appearance = VideoOSIconBuiltInSource.Appearances.Default
            };
            buttonToModify.ToolTip = Properties.Resources.RemoveFromLocal;
        }
    }
}
