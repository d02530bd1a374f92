/*
 * A download row button. It reuses the base class's command wiring, then sets the ControlButton
 * part's icon to a bitmap packed with the application and its tooltip to AddToLocal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Controls
{
    public class VideoOSDownloadButton : VideoOSButtonBase
    {
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (Template.FindName("ControlButton", this) is not VideoOSButtonTransparentSmall buttonToModify)
                return;

            // The pack URI points to an image compiled into the application's resources. A new
            // BitmapImage is created each time the template is applied.
            VideoOSIconBitmapSource bitmapSource = new VideoOSIconBitmapSource()
            {
                BitmapSource = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/download_icon.png"))
            };
            
            buttonToModify.IconSource = bitmapSource;
            buttonToModify.ToolTip = Properties.Resources.AddToLocal;
        }
    }
}
