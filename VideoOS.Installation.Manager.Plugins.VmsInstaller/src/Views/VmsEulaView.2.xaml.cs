using System.Windows;
using System.Windows.Controls;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

/// <summary>
/// Displays the End-User License Agreement page of the VMS installer wizard.
/// </summary>
public sealed partial class VmsEulaView : UserControl
{
    public VmsEulaView(VmsEulaViewModel viewModel)
        : this()
    {
        // Only the binding source is kept here, and the title and RTF text are read through it.
        DataContext = viewModel;
    }

    public VmsEulaView()
    {
        InitializeComponent();
    }
}
