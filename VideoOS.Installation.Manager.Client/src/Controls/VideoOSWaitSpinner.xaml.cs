/*
 * A spinner user control with no code-behind logic; everything it shows comes from its XAML part.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VideoOS.Installation.Manager.Client.Controls
{
    /// <summary>
    /// Interaction logic for VideoOSWaitSpinner.xaml
    /// </summary>
    public partial class VideoOSWaitSpinner : UserControl
    {
        public VideoOSWaitSpinner()
        {
            InitializeComponent();
        }
    }
}
