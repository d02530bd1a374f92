using System.Windows;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

/// <summary>
/// Interaction logic for WelcomeView.xaml.
/// </summary>
public partial class WelcomeView : System.Windows.Controls.UserControl
{
    private readonly WelcomeViewModel _viewModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="WelcomeView"/> class with a view model.
    /// </summary>
    /// <param name="viewModel">The view model containing welcome page data.</param>
    public WelcomeView(WelcomeViewModel viewModel)
        : this()
    {
        // The chained constructor builds the XAML before the view model is stored.
        _viewModel = viewModel;
        // Welcome text, requirements and logo all bind through this DataContext.
        DataContext = viewModel;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WelcomeView"/> class without a view model.
    /// This constructor is required for XAML designer support.
    /// </summary>
    public WelcomeView()
    {
        // This loads the XAML without data. The caller must set DataContext for the content to
        // appear.
        InitializeComponent();
    }
}
