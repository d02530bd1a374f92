using System.Windows;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

/// <summary>
/// Interaction logic for ServerConfigurationView.xaml.
/// </summary>
public partial class ServerConfigurationView : System.Windows.Controls.UserControl
{
    private readonly ServerConfigurationViewModel _viewModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerConfigurationView"/> class.
    /// </summary>
    /// <param name="viewModel">The view model containing server configuration settings.</param>
    public ServerConfigurationView(ServerConfigurationViewModel viewModel)
        : this()
    {
        // InitializeComponent has already run through this(), so the controls exist before the
        // view model is attached.
        _viewModel = viewModel;
        // All XAML bindings for the server address resolve through this DataContext.
        DataContext = viewModel;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerConfigurationView"/> class.
    /// Required for XAML designer support.
    /// </summary>
    public ServerConfigurationView()
    {
        // This loads the XAML only. The view is not bound until a view model is given.
        InitializeComponent();
    }
}
