/*
 * Code-behind that builds the server-configuration step and makes the given view-model the data
 * context for its bindings.
 */
using System.Windows.Controls;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

public partial class ServerConfigurationView : UserControl
{
    public ServerConfigurationView(ServerConfigurationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
