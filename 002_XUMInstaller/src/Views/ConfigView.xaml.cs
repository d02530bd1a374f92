using System.Windows.Controls;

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
}
