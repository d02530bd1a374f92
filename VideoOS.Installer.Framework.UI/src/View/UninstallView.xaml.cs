using System.Windows.Controls;

namespace VideoOS.Installer.Framework.UI.View
{
    /// <summary>
    /// Interaction logic for UninstallView.xaml
    /// </summary>
    public partial class UninstallView : UserControl
    {
        /// <summary>
        /// Builds the control from its XAML; this class adds no behaviour of its own.
        /// </summary>
        public UninstallView()
        {
            InitializeComponent();
        }
    }
}
