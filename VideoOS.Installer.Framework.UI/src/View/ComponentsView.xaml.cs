using System.Windows.Controls;

namespace VideoOS.Installer.Framework.UI.View
{
    /// <summary>
    /// Interaction logic for ComponentsView.xaml
    /// </summary>
    public partial class ComponentsView : UserControl
    {
        /// <summary>
        /// Builds the control from its XAML; this class adds no behaviour of its own.
        /// </summary>
        public ComponentsView()
        {
            InitializeComponent();
        }
    }
}
