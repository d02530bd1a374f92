/*
 * Main installer window: it switches the process to software rendering before loading its XAML,
 * adds a drop shadow, and lets the user drag the window by pressing the left button anywhere.
 */
using System.Windows;
using System.Windows.Input;

using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installer.Framework.UI
{
    /// <summary>
    /// Interaction logic for MainInstallerWindow.xaml
    /// </summary>
    public partial class MainInstallerWindow : VideoOSWindow
    {
        public MainInstallerWindow()
        {
             // This is a process-wide setting, so it applies to every window in the process, not
             // only this one.
             System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            InitializeComponent();
            DwmDropShadow.DropShadowToWindow(this);
        }

        private void VideoOSWindow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
