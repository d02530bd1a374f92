using System.Windows;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

/// <summary>
/// Interaction logic for InstallLocationAndLanguageView.xaml.
/// </summary>
public partial class InstallLocationAndLanguageView : System.Windows.Controls.UserControl
{
    private readonly InstallLocationAndLanguageViewModel _viewModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="InstallLocationAndLanguageView"/> class.
    /// </summary>
    /// <param name="viewModel">The view model containing install location and language settings.</param>
    public InstallLocationAndLanguageView(InstallLocationAndLanguageViewModel viewModel)
        : this()
    {
        // This assignment runs after this() has run InitializeComponent.
        _viewModel = viewModel;
        // Bindings in the XAML read this view model through DataContext.
        DataContext = viewModel;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InstallLocationAndLanguageView"/> class.
    /// Required for XAML designer support.
    /// </summary>
    public InstallLocationAndLanguageView()
    {
        // This is the designer path. No DataContext is set here, so the controls show no data.
        InitializeComponent();
    }
}
