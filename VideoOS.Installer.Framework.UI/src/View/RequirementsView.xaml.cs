using System.Windows.Controls;

namespace VideoOS.Installer.Framework.UI.View
{
    /// <summary>
    /// Interaction logic for RequirementsView.xaml
    /// </summary>
    public partial class RequirementsView : UserControl
    {
        /// <summary>
        /// Builds the control from its XAML; this class adds no behaviour of its own.
        /// </summary>
        public RequirementsView()
        {
            InitializeComponent();
        }
    }
}
