using System.Windows;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

/// <summary>
/// Interaction logic for DataPermissionView.xaml.
/// </summary>
public partial class DataPermissionView : System.Windows.Controls.UserControl
{
    private readonly DataPermissionViewModel _viewModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="DataPermissionView"/> class.
    /// </summary>
    /// <param name="viewModel">The view model containing data permission settings.</param>
    public DataPermissionView(DataPermissionViewModel viewModel)
        : this()
    {
        // The field is readonly, so it can only be assigned in a constructor. The chained
        // constructor builds the XAML first.
        _viewModel = viewModel;
        // DataContext is set after InitializeComponent, so bindings resolve against this view
        // model.
        DataContext = viewModel;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DataPermissionView"/> class.
    /// Required for XAML designer support.
    /// </summary>
    public DataPermissionView()
    {
        // This constructor loads only the XAML and leaves DataContext unset, so bindings stay
        // empty until a view model is given.
        InitializeComponent();
    }
}
