/*
 * User control with no code-behind logic; its appearance is defined in companion XAML markup.
 */
using System.Windows.Controls;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Controls
{
    /// <summary>
    /// A simple wait spinner.
    /// </summary>
    public partial class VideoOSWaitSpinner : UserControl
    {
        public VideoOSWaitSpinner()
        {
            // Loads the XAML-defined content; without this call the control would show nothing.
            InitializeComponent();
        }
    }
}
