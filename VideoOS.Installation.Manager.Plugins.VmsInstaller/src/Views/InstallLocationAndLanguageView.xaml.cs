/*
 * Code-behind that builds the install-location and language step and sets the given view-model as
 * the data context for its bindings.
 */
using System.Windows.Controls;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

public partial class InstallLocationAndLanguageView : UserControl
{
    public InstallLocationAndLanguageView(InstallLocationAndLanguageViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
