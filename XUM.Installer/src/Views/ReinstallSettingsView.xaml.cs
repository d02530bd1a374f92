using System.Windows.Controls;

namespace XUM.Installer.Views;

/// <summary>
/// The page of <see cref="ViewModels.ReinstallSettingsViewModel"/>.
/// </summary>
public partial class ReinstallSettingsView : UserControl
{
    public ReinstallSettingsView()
    {
        InitializeComponent();
    }
}
