/*
 * Only loads its XAML. It takes no view model; SystemRequirementsStep sets its DataContext through
 * an object initializer.
 */
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Steps;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

/// <summary>
/// Interaction logic for SystemRequirementsView.xaml.
/// </summary>
public partial class SystemRequirementsView : System.Windows.Controls.UserControl
{
    public SystemRequirementsView()
    {
        InitializeComponent();
    }
}
