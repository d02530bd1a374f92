using System.Windows;
using System.Windows.Controls;
using XUM.Installer.ViewModels;

namespace XUM.Installer.Views;

/// <summary>
/// The page of <see cref="ViewModels.ConfigViewModel"/>.
/// </summary>
public partial class ConfigView : UserControl
{
    public ConfigView()
    {
        InitializeComponent();
    }

    // A PasswordBox's password cannot be bound: each change hands the view model a new copy.
    private void ServerPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ConfigViewModel viewModel)
            viewModel.ServerPassword = ((PasswordBox)sender).SecurePassword;
    }

    private void AgentPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ConfigViewModel viewModel)
            viewModel.AgentPassword = ((PasswordBox)sender).SecurePassword;
    }
}
