/*
 * A row button for removing patches. The base class wires the command and the DataGridRow
 * parameter; this override then sets a packed RemovePatches bitmap as the icon and RemovePatches
 * as the tooltip.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Controls
{
    public class VideoOSRemovePatchesButton : VideoOSButtonBase
    {
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The override returns silently when ControlButton is not a
            // VideoOSButtonTransparentSmall, keeping the template's own icon.
            if (Template.FindName("ControlButton", this) is not VideoOSButtonTransparentSmall buttonToModify)
                return;

            buttonToModify.IconSource = new VideoOSIconBitmapSource()
            {
                BitmapSource = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/RemovePatches.png"))
            };

            buttonToModify.ToolTip = Properties.Resources.RemovePatches;
        }

    }
}
